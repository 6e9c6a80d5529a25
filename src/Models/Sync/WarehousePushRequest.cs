namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued warehouse change. A retry sends the same OperationId.
/// </summary>
public sealed class WarehousePushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public WarehousePushPayload Payload { get; set; } = new();
}
