namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of the sale returns pull. Details come as full snapshots for each return, and
/// deletions come as ids only.
/// </summary>
public sealed class SaleReturnSyncResponse : IncrementalSyncPage
{
    public List<SaleReturnSyncItemDto> SaleReturns { get; set; } = new();
    public List<SaleReturnDetailSnapshotDto> DetailSnapshots { get; set; } = new();
    public List<int> DeletedSaleReturnIds { get; set; } = new();
}
