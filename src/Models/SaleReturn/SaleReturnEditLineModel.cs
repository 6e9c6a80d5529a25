namespace Mirelin.Maui.Models.SaleReturn;

/// <summary>
/// One line of the sale return form, one per original sale line. The Original* values come from
/// the sale line; Discount and Subtotal are prorated from them by Quantity over SaleQty.
/// </summary>
public sealed class SaleReturnEditLineModel
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal SaleQty { get; set; }
    public decimal Quantity { get; set; }
    public decimal OriginalDiscount { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal OriginalLineSubtotal { get; set; }
    public decimal Subtotal { get; set; }
}
