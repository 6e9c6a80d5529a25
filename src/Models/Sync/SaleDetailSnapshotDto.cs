namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Server sale-detail snapshot: a sale id plus its detail lines.
/// </summary>
public sealed class SaleDetailSnapshotDto
{
    public int SaleId { get; set; }
    /// <summary>
    /// Details is never null on a fresh instance; an empty list means the sale has no lines.
    /// </summary>
    public List<SaleDetailSyncDto> Details { get; set; } = new();
}
