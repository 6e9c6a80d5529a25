namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Envelope for one queued product change. OperationId stays the same on every retry, so the
/// server can recognise a change it has already applied.
/// </summary>
public sealed class ProductPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    /// <summary>
    /// "Create", "Update" or "Delete", as queued.
    /// </summary>
    public string OperationType { get; set; } = string.Empty;
    public ProductPushPayload Payload { get; set; } = new();
}
