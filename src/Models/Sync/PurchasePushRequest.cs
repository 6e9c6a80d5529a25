using Mirelin.Maui.Models.Purchase;

namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Body posted for one queued purchase change. IdempotencyKey stays the same on retry, so the
/// server can answer a repeated push with AlreadyApplied; PayloadHash lets it tell a changed
/// payload from a replay.
/// </summary>
public sealed class PurchasePushRequest
{
    public string IdempotencyKey { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public string PayloadHash { get; set; } = string.Empty;
    public DateTime ClientCreatedAtUtc { get; set; }
    public PurchasePendingPayload LocalPayload { get; set; } = new();
}
