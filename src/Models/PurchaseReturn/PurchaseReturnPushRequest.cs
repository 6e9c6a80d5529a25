namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// Flat body posted for a purchase return save, update or delete. A delete carries only LocalId and
/// ExpectedChangedTicks; ExpectedChangedTicks is the server version the local change was based on.
/// </summary>
public sealed class PurchaseReturnPushRequest
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime ReturnDate { get; set; }
    public int SupplierId { get; set; }
    public int WarehouseId { get; set; }
    public decimal ReturnTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public string? Note { get; set; }
    public string PaymentType { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public long ExpectedChangedTicks { get; set; }
    public List<ReturnPaymentSplit> PaymentSplits { get; set; } = new();
    public List<PurchaseReturnPushDetailItem> Items { get; set; } = new();
}
