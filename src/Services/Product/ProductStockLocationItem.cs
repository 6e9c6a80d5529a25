namespace Mirelin.Maui.Services.Product;

/// <summary>
/// A product's available quantity at one store or warehouse.
/// </summary>
public sealed class ProductStockLocationItem
{
    /// <summary>
    /// "Store" or "Warehouse".
    /// </summary>
    public string LocationType { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public decimal AvailableQuantity { get; set; }
}
