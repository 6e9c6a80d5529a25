namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued store change. A retry sends the same OperationId.
/// </summary>
public sealed class StorePushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public StorePushPayload Payload { get; set; } = new();
}
