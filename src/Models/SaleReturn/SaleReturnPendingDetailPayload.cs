namespace Mirelin.Maui.Models.SaleReturn;

/// <summary>
/// Queued copy of one sale return line, sent inside SaleReturnPendingPayload.Details.
/// </summary>
public sealed class SaleReturnPendingDetailPayload
{
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal SaleQty { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
