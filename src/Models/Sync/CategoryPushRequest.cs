namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued category change. A retry sends the same OperationId.
/// </summary>
public sealed class CategoryPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public CategoryPushPayload Payload { get; set; } = new();
}
