namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Single sale return line as shipped by the API in a detail snapshot.
/// </summary>
public sealed class SaleReturnDetailSyncDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal SaleQty { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
