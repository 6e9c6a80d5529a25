namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of the sales pull. Details come as full snapshots for each sale, and deletions come as
/// ids only.
/// </summary>
public sealed class SaleSyncResponse : IncrementalSyncPage
{
    public List<SaleSyncItemDto> Sales { get; set; } = new();
    public List<SaleDetailSnapshotDto> DetailSnapshots { get; set; } = new();
    public List<int> DeletedSaleIds { get; set; } = new();
}

public sealed class SaleSyncItemDto
{
    public int Id { get; set; }
    public DateTime SaleDate { get; set; }
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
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
    public bool IsReturn { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? SalespersonUserId { get; set; }
    public string? SalespersonName { get; set; }
    public string? RefpersonName { get; set; }
    /// <summary>
    /// Server change version for this sale, stored as the local LastChangedTicks.
    /// </summary>
    public long ChangedTicks { get; set; }
}
