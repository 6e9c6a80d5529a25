/*
 * Mutable form state for a purchase return. It mirrors the purchase edit model but has ReturnTax
 * and RefundedAmount fields. It has no currency id, no entered paid amount and no selected payment
 * types.
 */
namespace Mirelin.Maui.Models.PurchaseReturn;

public sealed class PurchaseReturnEditModel
{
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    /// <summary>
    /// Read once at construction: the local date at midnight.
    /// </summary>
    public DateTime ReturnDate { get; set; } = DateTime.Today;
    /// <summary>
    /// A new return starts as Completed, Pending and Cash, which differs from the purchase
    /// defaults.
    /// </summary>
    public string Status { get; set; } = "Completed";
    public decimal ReturnTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public string PaymentStatus { get; set; } = "Pending";
    public string PaymentType { get; set; } = "Cash";
    public decimal RefundedAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }
    public List<ReturnPaymentSplit> PaymentSplits { get; set; } = new();
    public List<PurchaseReturnLineEditModel> Details { get; set; } = new();
}
