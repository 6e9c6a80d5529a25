/*
 * Same four fields as UnitPendingPayload in a different order; ServerId is nullable and UnitName
 * starts empty.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class UnitPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string UnitName { get; set; } = string.Empty;
}
