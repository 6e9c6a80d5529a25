namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued customer account transaction. A retry sends the same
/// OperationId.
/// </summary>
public sealed class CustomerAccountPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public CustomerAccountPushPayload Payload { get; set; } = new();
}
