namespace Mirelin.Maui.Models.Pos;

/// <summary>
/// Queued copy of a POS sale (Module "POS"), sent to the pos-sale push. A Create carries the lines
/// and payments; a Delete carries the ServerId and BaseServerVersion of the synced sale.
/// </summary>
public sealed class PosPendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public DateTime SaleDate { get; set; }
    /// <summary>
    /// The moment of checkout; SaleDate may be the next day when the sale falls after closing time.
    /// </summary>
    public DateTime TransactionDate { get; set; }
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal TotalCost { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string PaymentType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public List<PosPendingDetailPayload> Details { get; set; } = new();
    public List<PosPendingPaymentPayload> PaymentSplits { get; set; } = new();
}

public sealed class PosPendingDetailPayload
{
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
