using Mirelin.Maui.Models.Sync;

namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One page of the purchase return pull. Details come as full snapshots for each return, and
/// deletions come as ids only.
/// </summary>
public sealed class PurchaseReturnSyncResponse : IncrementalSyncPage
{
    public List<PurchaseReturnSyncHeaderItem> PurchaseReturns { get; set; } = [];
    public List<PurchaseReturnDetailSnapshotItem> DetailSnapshots { get; set; } = [];
    public List<int> DeletedPurchaseReturnIds { get; set; } = [];
}
