/*
 * A purchase return held as pending, with header amounts, payment splits and detail lines. It is
 * keyed by local id, with an optional server id and the server version the change started from.
 */
namespace Mirelin.Maui.Models.PurchaseReturn;

public sealed class PurchaseReturnPendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }

    public DateTime ReturnDate { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }

    /// <summary>
    /// A payload built without setting these gets status Completed, payment status Pending and
    /// payment type Cash.
    /// </summary>
    public string Status { get; set; } = "Completed";
    public string PaymentStatus { get; set; } = "Pending";
    public string PaymentType { get; set; } = "Cash";

    public decimal ReturnTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    /// <summary>
    /// Totals are stored as given; nothing here derives Balance from TotalCost and RefundedAmount.
    /// </summary>
    public decimal TotalCost { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }

    public List<ReturnPaymentSplit> PaymentSplits { get; set; } = new();
    public List<PurchaseReturnPendingDetailPayload> Details { get; set; } = new();
}
