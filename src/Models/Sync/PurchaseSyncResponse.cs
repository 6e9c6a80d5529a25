namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of the purchase pull. Details come as full snapshots for each purchase, and deletions
/// come as ids only.
/// </summary>
public sealed class PurchaseSyncResponse : IncrementalSyncPage
{
    public List<PurchaseSyncItem> Purchases { get; set; } = [];
    public List<PurchaseDetailSnapshotItem> DetailSnapshots { get; set; } = [];
    public List<int> DeletedPurchaseIds { get; set; } = [];
}

/// <summary>
/// Header of a purchase as the server reports it; its lines arrive in PurchaseDetailSnapshotItem
/// keyed by PurchaseId.
/// </summary>
public sealed class PurchaseSyncItem
{
    public int Id { get; set; }
    public DateTime OrderDate { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    public int CurrencyId { get; set; }
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}
