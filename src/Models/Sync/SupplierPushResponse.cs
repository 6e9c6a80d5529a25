namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Server response to a supplier push: Success, Duplicate, ServerId, ChangedTicks.
/// </summary>
public sealed class SupplierPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    /// <summary>
    /// ServerId is nullable, so a response may carry no server id.
    /// </summary>
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}
