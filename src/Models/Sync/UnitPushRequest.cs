namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued unit change. A retry sends the same OperationId.
/// </summary>
public sealed class UnitPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public UnitPushPayload Payload { get; set; } = new();
}
