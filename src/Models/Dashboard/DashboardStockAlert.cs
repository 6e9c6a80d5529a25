namespace Mirelin.Maui.Models.Dashboard;

/// <summary>
/// A product whose stock is at or below its reorder level; filled by column name from the dashboard
/// query.
/// </summary>
public sealed class DashboardStockAlert
{
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public decimal StockQuantity { get; set; }
    public decimal ReorderLevel { get; set; }
    public string Unit { get; set; } = string.Empty;
}
