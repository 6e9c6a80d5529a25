namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of stock transfers. Detail lines arrive in DetailSnapshots keyed by StockTransferId.
/// </summary>
public sealed class StockTransferSyncResponse : IncrementalSyncPage
{
    public List<StockTransferSyncHeader> Transfers { get; set; } = [];
    public List<StockTransferDetailSnapshot> DetailSnapshots { get; set; } = [];
    public List<int> DeletedStockTransferIds { get; set; } = [];
}
