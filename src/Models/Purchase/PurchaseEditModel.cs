/*
 * Mutable purchase form state: header fields, money totals, payment choices, split payments and
 * line items, all with public setters. PurchaseFormData carries one instance beside the lookup
 * lists. It holds no logic, so nothing keeps the totals, paid amount and balance consistent with
 * one another or with the lines.
 */
namespace Mirelin.Maui.Models.Purchase;

public sealed class PurchaseEditModel
{
    /// <summary>
    /// Both ids are nullable, so a new purchase can start with neither set.
    /// </summary>
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// DateTime.Today is read once, when the instance is constructed, and gives the local date at
    /// midnight.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Today;
    /// <summary>
    /// A new model starts as Received, Paid and Cash unless these are overwritten.
    /// </summary>
    public string Status { get; set; } = "Received";
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public string PaymentStatus { get; set; } = "Paid";
    public string PaymentType { get; set; } = "Cash";
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }
    public decimal EnteredPaidAmount { get; set; }
    /// <summary>
    /// Each list starts empty rather than null.
    /// </summary>
    public List<string> SelectedPaymentTypes { get; set; } = new();
    public List<PurchasePaymentSplitEditModel> PaymentSplits { get; set; } = new();
    public List<PurchaseLineEditModel> Details { get; set; } = new();
}
