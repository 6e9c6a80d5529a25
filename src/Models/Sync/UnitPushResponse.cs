/*
 * Push reply with separate Success and Duplicate flags, a nullable ServerId and ChangedTicks, the
 * same shape as SupplierPushResponse.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class UnitPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}
