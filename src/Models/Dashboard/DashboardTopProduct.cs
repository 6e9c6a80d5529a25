namespace Mirelin.Maui.Models.Dashboard;

/// <summary>
/// One row of the top selling products list; filled by column name from the dashboard query.
/// </summary>
public sealed class DashboardTopProduct
{
    public string ProductName { get; set; } = string.Empty;
    public decimal TotalQuantity { get; set; }
    public decimal TotalAmount { get; set; }
}
