namespace Mirelin.Maui.Services.Product;

/// <summary>
/// One product row for the list, search and barcode screens, with category, brand and unit resolved
/// to names.
/// </summary>
public sealed class ProductListItem
{
    public string LocalId { get; set; } = string.Empty;
    /// <summary>
    /// Null while the product exists only locally and has not been synced to the server.
    /// </summary>
    public int? ServerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal ProductCost { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal AvailableQuantity { get; set; }
    public List<ProductStockLocationItem> StockLocations { get; set; } = new();
    public string? AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }
    public string? ImageUrl { get; set; }
}
