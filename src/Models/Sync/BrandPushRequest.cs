namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Push envelope for one queued brand change. A retry sends the same OperationId.
/// </summary>
public sealed class BrandPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public BrandPushPayload Payload { get; set; } = new();
}
