/*
 * Shapes exchanged when syncing purchase returns. Header rows carry the server id, audit fields
 * and a change tick count. Detail lists are grouped under their return's id, and a response
 * reports the result of pushing one change. Nullable fields in the response let a reply leave
 * values out.
 */
namespace Mirelin.Maui.Models.PurchaseReturn;

public sealed class PurchaseReturnSyncHeaderItem
{
    public int Id { get; set; }
    public DateTime ReturnDate { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public decimal ReturnTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    /// <summary>
    /// ChangedTicks is a long tick count per header, separate from the DateTime audit fields above
    /// it.
    /// </summary>
    public long ChangedTicks { get; set; }
}

public sealed class PurchaseReturnDetailSnapshotItem
{
    /// <summary>
    /// Groups one return's detail rows under its id, so details travel apart from the header.
    /// </summary>
    public int PurchaseReturnId { get; set; }
    public List<PurchaseReturnSyncDetailItem> Details { get; set; } = new();
}

public sealed class PurchaseReturnPushResponse
{
    public bool Success { get; set; }
    /// <summary>
    /// Duplicate is its own flag beside Success; nothing in this type makes the two exclusive.
    /// </summary>
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
    /// <summary>
    /// These totals and statuses are null when the response leaves them out, unlike ChangedTicks,
    /// which defaults to 0.
    /// </summary>
    public decimal? TotalCost { get; set; }
    public decimal? RefundedAmount { get; set; }
    public decimal? Balance { get; set; }
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public string? PaymentType { get; set; }
}
