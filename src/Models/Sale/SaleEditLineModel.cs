namespace Mirelin.Maui.Models.Sale;

/// <summary>
/// One product line of the sale form. The product fields (price, lock, bonus percent, stock) are
/// shown and checked on the form but not stored on the sale detail.
/// </summary>
public sealed class SaleEditLineModel
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
    public decimal? BonusUnitPrice { get; set; }
    public decimal? BonusSubtotal { get; set; }
    public bool PriceLocked { get; set; }
    public decimal BonusPercent { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal AvailableQuantity { get; set; }
}
