/*
 * Carries one dashboard snapshot: the selected range and its bounds, totals and counts, ranked and
 * recent lists, and four lists of chart values. DashboardTopCustomer pairs a name with an amount
 * for the top-customer list.
 */
namespace Mirelin.Maui.Models.Dashboard;

/// <summary>
/// Aggregated dashboard metrics and chart points.
/// </summary>
public sealed class DashboardOverview
{
    /// <summary>
    /// If the caller sets no values, the range key and label default to "thisweek" and "This Week".
    /// RangeStart and RangeEnd get no such default and stay at DateTime.MinValue.
    /// </summary>
    public string RangeKey { get; set; } = "thisweek";
    public string RangeLabel { get; set; } = "This Week";

    public DateTime RangeStart { get; set; }
    public DateTime RangeEnd { get; set; }

    /// <summary>
    /// FormattedTodaySales, MonthlySales and MonthlyPurchases are held as text, so any number
    /// formatting happens wherever they are filled in.
    /// </summary>
    public string FormattedTodaySales { get; set; } = string.Empty;
    public decimal Performance { get; set; }

    public int TotalCustomers { get; set; }
    public int TotalSuppliers { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TotalPurchases { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TotalSaleReturns { get; set; }
    public decimal TotalPurchaseReturns { get; set; }
    public int ActiveSubscriptions { get; set; }

    public string MonthlySales { get; set; } = string.Empty;
    public string MonthlyPurchases { get; set; } = string.Empty;

    public List<DashboardTopCustomer> TopCustomers { get; set; } = new();
    public List<DashboardTopProduct> TopProducts { get; set; } = new();
    public List<DashboardRecentSale> RecentSales { get; set; } = new();
    public List<DashboardStockAlert> StockAlerts { get; set; } = new();

    public List<string> ChartDayLabels { get; set; } = new();
    public List<string> ChartFullDates { get; set; } = new();
    public List<decimal> ChartSales { get; set; } = new();
    public List<decimal> ChartPurchases { get; set; } = new();
}

public sealed class DashboardTopCustomer
{
    public string CustomerName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}
