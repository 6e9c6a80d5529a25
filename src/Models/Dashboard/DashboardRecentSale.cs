namespace Mirelin.Maui.Models.Dashboard;

/// <summary>
/// One row of the recent sales table; filled by column name from the dashboard query.
/// </summary>
public sealed class DashboardRecentSale
{
    public DateTime OrderDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
}
