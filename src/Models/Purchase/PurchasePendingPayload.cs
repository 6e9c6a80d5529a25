/*
 * Flat copy of a purchase kept until sync, with its own detail and split payload types in place of
 * the edit-model types.
 */
namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// Pending (not yet synced) purchase payload, keyed by LocalId until the server assigns an id.
/// </summary>
public sealed class PurchasePendingPayload
{
    /// <summary>
    /// Unlike the nullable LocalId on the edit model, this defaults to an empty string, and the
    /// string fields below start empty too.
    /// </summary>
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public DateTime OrderDate { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    public int CurrencyId { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    /// <summary>
    /// Has no matching field on PurchaseEditModel, so it is held separately from PaymentStatus. The
    /// edit model's SelectedPaymentTypes list has no counterpart here.
    /// </summary>
    public string RequestedPaymentStatus { get; set; } = string.Empty;
    public decimal EnteredPaidAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }
    public List<PurchasePendingDetailPayload> Details { get; set; } = new();
    public List<PurchasePendingPaymentSplitPayload> PaymentSplits { get; set; } = new();
}
