namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Envelope posted for one queued supplier account operation; OperationId stays the same on retry.
/// </summary>
public sealed class SupplierAccountPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public SupplierAccountPushPayload Payload { get; set; } = new();
}
