namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Envelope posted for one queued supplier change; OperationId stays the same on retry.
/// </summary>
public sealed class SupplierPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public SupplierPushPayload Payload { get; set; } = new();
}
