namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// One line of a purchase detail, with the product's name, code and unit resolved.
/// </summary>
public sealed class PurchaseDetailLineItem
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
