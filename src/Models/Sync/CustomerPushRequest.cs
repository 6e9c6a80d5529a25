namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued customer change. A retry sends the same OperationId.
/// </summary>
public sealed class CustomerPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public CustomerPushPayload Payload { get; set; } = new();
}
