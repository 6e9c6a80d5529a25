/*
 * Builds the dashboard summary entirely from the local SQLite tables. One call to
 * BuildOverviewAsync resolves a date range and runs a set of aggregate queries for counts, range
 * totals, today, yesterday and month totals, top-five lists and stock alerts. It then fills the
 * month chart through BuildMonthlyChartDataAsync. Every query skips rows flagged IsDeletedLocally.
 * The active subscription figure is only read from Preferences here, so
 * RefreshSystemUserCountAsync has to run first for a newer API value to appear on the next build.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Dashboard;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Dashboard;

/// <summary>
/// Aggregates the dashboard cards from already-downloaded SQLite data.
/// API is used only for the active subscription count, with the last value cached.
/// </summary>
public sealed class DashboardLocalService
{
    /// <summary>
    /// Used both inside SQL and in C# to turn a stored date into a whole-day bucket, so the chart's
    /// query side and lookup side agree on the same day number.
    /// </summary>
    private const long TicksPerDay = TimeSpan.TicksPerDay;
    private readonly LocalDatabase          _localDatabase;
    private readonly ApiClient              _apiClient;
    private readonly AuthSession            _authSession;

    public DashboardLocalService(LocalDatabase localDatabase, ApiClient apiClient, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient     = apiClient;
        _authSession   = authSession;
    }

    /// <summary>
    /// Range-dependent cards use the resolved range, while the today, yesterday, month and chart
    /// figures always use the current calendar day and month. All windows are half-open, with an
    /// inclusive start and an exclusive end.
    /// </summary>
    public async Task<DashboardOverview> BuildOverviewAsync(
        string? range = null,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        var tomorrow = today.AddDays(1);
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var (rangeKey, rangeLabel, rangeStart, rangeEndExclusive) =
            ResolveDashboardDateRange(range, startDate, endDate);

        var totalCustomers = await db.Table<LocalCustomer>()
            .Where(x => !x.IsDeletedLocally)
            .CountAsync();
        var totalSuppliers = await db.Table<LocalSupplier>()
            .Where(x => !x.IsDeletedLocally)
            .CountAsync();

        // Computes all four sale totals in one pass using conditional SUMs. The eight arguments
        // bind to the placeholders strictly in order: range, today, yesterday, month. With no
        // matching sales COALESCE yields 0, and the null fallback still gives an all-zero row.
        var saleTotals = (await db.QueryAsync<SaleTotalsRow>(
            """
            SELECT COALESCE(SUM(CASE WHEN SaleDate >= ? AND SaleDate < ? THEN TotalCost ELSE 0 END), 0) AS RangeTotal,
                   COALESCE(SUM(CASE WHEN SaleDate >= ? AND SaleDate < ? THEN TotalCost ELSE 0 END), 0) AS TodayTotal,
                   COALESCE(SUM(CASE WHEN SaleDate >= ? AND SaleDate < ? THEN TotalCost ELSE 0 END), 0) AS YesterdayTotal,
                   COALESCE(SUM(CASE WHEN SaleDate >= ? AND SaleDate < ? THEN TotalCost ELSE 0 END), 0) AS MonthTotal
            FROM Sales
            WHERE IsDeletedLocally = 0
            """,
            rangeStart,
            rangeEndExclusive,
            today,
            tomorrow,
            yesterday,
            today,
            monthStart,
            monthEnd)).FirstOrDefault() ?? new SaleTotalsRow();

        // Same single-pass pattern for purchase orders, keyed on OrderDate, with four arguments
        // for the range and then the month.
        var purchaseTotals = (await db.QueryAsync<PurchaseTotalsRow>(
            """
            SELECT COALESCE(SUM(CASE WHEN OrderDate >= ? AND OrderDate < ? THEN TotalCost ELSE 0 END), 0) AS RangeTotal,
                   COALESCE(SUM(CASE WHEN OrderDate >= ? AND OrderDate < ? THEN TotalCost ELSE 0 END), 0) AS MonthTotal
            FROM PurchaseOrders
            WHERE IsDeletedLocally = 0
            """,
            rangeStart,
            rangeEndExclusive,
            monthStart,
            monthEnd)).FirstOrDefault() ?? new PurchaseTotalsRow();

        var totalExpenses = await SumAsync(
            db,
            "Expenses",
            "Amount",
            "ExpenseDate",
            rangeStart,
            rangeEndExclusive);
        var totalSaleReturns = await SumAsync(
            db,
            "SaleReturns",
            "TotalRefund",
            "ReturnDate",
            rangeStart,
            rangeEndExclusive);
        var totalPurchaseReturns = await SumAsync(
            db,
            "PurchaseReturns",
            "TotalCost",
            "ReturnDate",
            rangeStart,
            rangeEndExclusive);

        // LEFT JOIN keeps sales whose customer is not stored locally, and those show as '-'.
        // Groups are ranked by summed TotalCost, and at most five are kept.
        var topCustomers = await db.QueryAsync<DashboardTopCustomer>(
            """
            SELECT COALESCE(c.Name, '-') AS CustomerName, COALESCE(SUM(s.TotalCost), 0) AS TotalAmount
            FROM Sales s LEFT JOIN Customers c ON c.ServerId = s.CustomerId
            WHERE s.IsDeletedLocally = 0 AND s.SaleDate >= ? AND s.SaleDate < ?
            GROUP BY s.CustomerId, c.Name ORDER BY SUM(s.TotalCost) DESC LIMIT 5
            """,
            rangeStart,
            rangeEndExclusive);

        // Products are ranked by summed quantity, not by amount. Lines are tied to their sale
        // through the sale's LocalId, so only lines of non-deleted sales in the range count.
        var topProducts = await db.QueryAsync<DashboardTopProduct>(
            """
            SELECT COALESCE(p.Name, '-') AS ProductName, COALESCE(SUM(d.Quantity), 0) AS TotalQuantity,
                   COALESCE(SUM(d.Subtotal), 0) AS TotalAmount
            FROM SaleDetails d INNER JOIN Sales s ON s.LocalId = d.SaleLocalId
            LEFT JOIN Products p ON p.ServerId = d.ProductId
            WHERE s.IsDeletedLocally = 0 AND s.SaleDate >= ? AND s.SaleDate < ?
            GROUP BY d.ProductId, p.Name ORDER BY SUM(d.Quantity) DESC LIMIT 5
            """,
            rangeStart,
            rangeEndExclusive);

        // Ties on SaleDate are broken by ServerId descending, which keeps the five rows in a
        // stable order.
        var recentSales = await db.QueryAsync<DashboardRecentSale>(
            """
            SELECT s.SaleDate AS OrderDate, COALESCE(c.Name, '-') AS CustomerName,
                   COALESCE(st.StoreName, '-') AS StoreName, s.Status, s.TotalCost AS GrandTotal,
                   s.PaidAmount, s.PaymentStatus
            FROM Sales s LEFT JOIN Customers c ON c.ServerId = s.CustomerId
            LEFT JOIN Stores st ON st.ServerId = s.StoreId
            WHERE s.IsDeletedLocally = 0 AND s.SaleDate >= ? AND s.SaleDate < ?
            ORDER BY s.SaleDate DESC, s.ServerId DESC LIMIT 5
            """,
            rangeStart,
            rangeEndExclusive);

        // Stock alerts ignore the date range. Stock is server quantity plus pending local delta
        // summed across balance rows, and a product with no balance rows counts as 0. A product is
        // listed when that total is at or below QuantityAlert, lowest first. Products without a
        // ServerId are excluded.
        var alerts = await db.QueryAsync<DashboardStockAlert>(
            """
            SELECT p.Name AS ProductName, p.Code AS ProductCode, COALESCE(c.CategoryName, '-') AS CategoryName,
                   COALESCE(SUM(b.ServerQuantity + b.PendingDelta), 0) AS StockQuantity,
                   p.QuantityAlert AS ReorderLevel, COALESCE(u.UnitName, '-') AS Unit
            FROM Products p LEFT JOIN StockBalances b ON b.ProductId = p.ServerId
            LEFT JOIN Categories c ON c.ServerId = p.CategoryId LEFT JOIN Units u ON u.ServerId = p.UnitId
            WHERE p.IsDeletedLocally = 0 AND p.ServerId IS NOT NULL
            GROUP BY p.ServerId, p.Name, p.Code, c.CategoryName, p.QuantityAlert, u.UnitName
            HAVING COALESCE(SUM(b.ServerQuantity + b.PendingDelta), 0) <= p.QuantityAlert
            ORDER BY COALESCE(SUM(b.ServerQuantity + b.PendingDelta), 0) LIMIT 5
            """);

        // Percentage change from yesterday to today, capped at 100 but not floored. For example,
        // 150 against 100 gives 50, 500 against 100 gives 400 then 100, and 0 against 100 gives
        // -100. With no sales yesterday it is 0.
        var performance = saleTotals.YesterdayTotal > 0
            ? Math.Min((saleTotals.TodayTotal - saleTotals.YesterdayTotal) / saleTotals.YesterdayTotal * 100, 100)
            : 0m;

        var overview = new DashboardOverview
        {
            RangeKey = rangeKey,
            RangeLabel = rangeLabel,
            RangeStart = rangeStart,
            RangeEnd = rangeEndExclusive.AddDays(-1),
            FormattedTodaySales = FormatCurrency(saleTotals.TodayTotal),
            Performance = performance,
            MonthlySales = FormatCurrency(saleTotals.MonthTotal),
            MonthlyPurchases = FormatCurrency(purchaseTotals.MonthTotal),
            TotalCustomers = totalCustomers,
            TotalSuppliers = totalSuppliers,
            TotalSales = saleTotals.RangeTotal,
            TotalPurchases = purchaseTotals.RangeTotal,
            TotalExpenses = totalExpenses,
            TotalSaleReturns = totalSaleReturns,
            TotalPurchaseReturns = totalPurchaseReturns,
            ActiveSubscriptions = GetCachedSystemUserCount(),
            TopCustomers = topCustomers,
            TopProducts = topProducts,
            RecentSales = recentSales,
            StockAlerts = alerts
        };

        // Adds the chart series to the already built overview, so it must come after the object is
        // created.
        await BuildMonthlyChartDataAsync(db, overview, monthStart, monthEnd);
        return overview;
    }

    /// <summary>
    /// Generic range sum for tables that share the IsDeletedLocally column. Table and column names
    /// are spliced into the SQL text, and only the dates are bound as parameters. The result is 0
    /// when no rows match.
    /// </summary>
    private static async Task<decimal> SumAsync(
        SQLite.SQLiteAsyncConnection db,
        string table,
        string amountColumn,
        string dateColumn,
        DateTime rangeStart,
        DateTime rangeEndExclusive)
        => (await db.QueryAsync<MoneyRow>(
            $"SELECT COALESCE(SUM({amountColumn}), 0) AS Value FROM {table} " +
            $"WHERE IsDeletedLocally = 0 AND {dateColumn} >= ? AND {dateColumn} < ?",
            rangeStart,
            rangeEndExclusive)).FirstOrDefault()?.Value ?? 0m;

    /// <summary>
    /// Produces one entry per day of the current month, with days that have no rows filled with 0,
    /// so all four lists have the same length and index.
    /// </summary>
    private static async Task BuildMonthlyChartDataAsync(
        SQLite.SQLiteAsyncConnection db,
        DashboardOverview overview,
        DateTime monthStart,
        DateTime monthEnd)
    {
        // Dividing the stored date by ticks per day and casting to an integer gives a day bucket.
        // That matches monthStart.AddDays(day).Ticks / TicksPerDay computed below.
        var sales = await db.QueryAsync<DailyMoneyRow>(
            $"SELECT CAST(SaleDate / {TicksPerDay} AS INTEGER) AS DayBucket, COALESCE(SUM(TotalCost), 0) AS Value " +
            $"FROM Sales WHERE IsDeletedLocally = 0 AND SaleDate >= ? AND SaleDate < ? " +
            $"GROUP BY CAST(SaleDate / {TicksPerDay} AS INTEGER)",
            monthStart,
            monthEnd);
        var purchases = await db.QueryAsync<DailyMoneyRow>(
            $"SELECT CAST(OrderDate / {TicksPerDay} AS INTEGER) AS DayBucket, COALESCE(SUM(TotalCost), 0) AS Value " +
            $"FROM PurchaseOrders WHERE IsDeletedLocally = 0 AND OrderDate >= ? AND OrderDate < ? " +
            $"GROUP BY CAST(OrderDate / {TicksPerDay} AS INTEGER)",
            monthStart,
            monthEnd);

        // ToDictionary needs unique keys, which the GROUP BY on the same bucket expression
        // provides.
        var salesMap = sales.ToDictionary(x => x.DayBucket, x => x.Value);
        var purchaseMap = purchases.ToDictionary(x => x.DayBucket, x => x.Value);
        // A 30-day month gives indexes 0 to 29, labelled Day 1 to Day 30.
        var dayIndexes = Enumerable.Range(0, DateTime.DaysInMonth(monthStart.Year, monthStart.Month)).ToList();
        overview.ChartDayLabels = dayIndexes.Select(day => $"Day {day + 1}").ToList();
        overview.ChartFullDates = dayIndexes.Select(day =>
        {
            var date = monthStart.AddDays(day);
            return $"{date:dd/MM/yyyy} - {date:dddd}";
        }).ToList();
        // GetValueOrDefault returns 0 for days with no sales.
        overview.ChartSales = dayIndexes.Select(day =>
            salesMap.GetValueOrDefault(monthStart.AddDays(day).Ticks / TicksPerDay)).ToList();
        overview.ChartPurchases = dayIndexes.Select(day =>
            purchaseMap.GetValueOrDefault(monthStart.AddDays(day).Ticks / TicksPerDay)).ToList();
    }

    private int GetCachedSystemUserCount()
    {
        // The cache key is per tenant, and a missing tenant id falls back to 0. The same key
        // format is rebuilt in RefreshSystemUserCountAsync, so the two must stay identical.
        var key = $"mirelin.dashboard.system_users.{_authSession.TenantId ?? 0}";
        return Preferences.Default.Get(key, 0);
    }

    /// <summary>
    /// Returns the cached count whenever the call cannot complete: no internet, no tenant slug, a
    /// non-success status, an empty body or any exception. Only a successful parse overwrites the
    /// cache.
    /// </summary>
    public async Task<int> RefreshSystemUserCountAsync(CancellationToken cancellationToken = default)
    {
        var key = $"mirelin.dashboard.system_users.{_authSession.TenantId ?? 0}";
        var cached = GetCachedSystemUserCount();

        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return cached;
        }

        try
        {
            using var response = await _apiClient.GetAsync(
                $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/dashboard/system-users",
                true,
                cancellationToken);
            if (!response.IsSuccessStatusCode) return cached;

            var result = await response.Content.ReadFromJsonAsync<DashboardSystemUsersResponse>(cancellationToken);
            if (result is null) return cached;

            Preferences.Default.Set(key, result.ActiveSubscriptions);
            return result.ActiveSubscriptions;
        }
        catch
        {
            return cached;
        }
    }

    private sealed class MoneyRow
    {
        public decimal Value { get; set; }
    }

    private sealed class SaleTotalsRow
    {
        public decimal RangeTotal { get; set; }
        public decimal TodayTotal { get; set; }
        public decimal YesterdayTotal { get; set; }
        public decimal MonthTotal { get; set; }
    }

    private sealed class PurchaseTotalsRow
    {
        public decimal RangeTotal { get; set; }
        public decimal MonthTotal { get; set; }
    }

    private sealed class DailyMoneyRow
    {
        public long DayBucket { get; set; }
        public decimal Value { get; set; }
    }

    private sealed class DashboardSystemUsersResponse
    {
        public int ActiveSubscriptions { get; set; }
    }

    /// <summary>
    /// An empty or whitespace range means "thisweek", and so does any unrecognised key through the
    /// default branch. Every branch returns an exclusive end, usually tomorrow, so today is
    /// included.
    /// </summary>
    private static (string Key, string Label, DateTime Start, DateTime EndExclusive) ResolveDashboardDateRange(
        string? range,
        DateTime? startDate,
        DateTime? endDate)
    {
        var today = DateTime.Today;
        var key = string.IsNullOrWhiteSpace(range) ? "thisweek" : range.Trim().ToLowerInvariant();

        switch (key)
        {
            case "today":
                return ("today", "Today", today, today.AddDays(1));
            case "yesterday":
                return ("yesterday", "Yesterday", today.AddDays(-1), today);
            case "last7":
                // Six days back plus today makes seven days.
                return ("last7", "Last 7 Days", today.AddDays(-6), today.AddDays(1));
            case "last30":
                return ("last30", "Last 30 Days", today.AddDays(-29), today.AddDays(1));
            case "last3months":
                // Starts the day after the same date three months ago. From the 15th, the range
                // begins on the 16th three months earlier.
                return ("last3months", "Last 3 Months", today.AddMonths(-3).AddDays(1), today.AddDays(1));
            case "last6months":
                return ("last6months", "Last 6 Months", today.AddMonths(-6).AddDays(1), today.AddDays(1));
            case "thismonth":
                return ("thismonth", "This Month", new DateTime(today.Year, today.Month, 1), today.AddDays(1));
            case "lastmonth":
                var thisMonth = new DateTime(today.Year, today.Month, 1);
                // Runs from the first day of last month up to, but not including, the first day of
                // this month.
                return ("lastmonth", "Last Month", thisMonth.AddMonths(-1), thisMonth);
            case "thisyear":
                return ("thisyear", "This Year", new DateTime(today.Year, 1, 1), today.AddDays(1));
            case "custom":
                // A missing start becomes today and a missing end becomes the start, giving a
                // single day. Reversed dates are swapped, so an end before the start still forms a
                // valid range.
                var customStart = (startDate ?? today).Date;
                var customEnd = (endDate ?? customStart).Date;
                if (customEnd < customStart)
                {
                    (customStart, customEnd) = (customEnd, customStart);
                }

                var customLabel = customStart == customEnd
                    ? customStart.ToString("dd/MM/yyyy")
                    : $"{customStart:dd/MM/yyyy} - {customEnd:dd/MM/yyyy}";
                // One day is added to the inclusive end to make the exclusive bound used by the
                // queries.
                return ("custom", customLabel, customStart, customEnd.AddDays(1));
            default:
                var weekStart = StartOfWeek(today, DayOfWeek.Monday);
                return ("thisweek", "This Week", weekStart, today.AddDays(1));
        }
    }

    private static DateTime StartOfWeek(DateTime date, DayOfWeek startOfWeek)
    {
        // Number of days back to the week start. With a Monday start, Wednesday gives (7+2)%7 = 2
        // and Sunday gives (7-1)%7 = 6, reaching the previous Monday.
        var diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
        return date.Date.AddDays(-diff);
    }

    /// <summary>
    /// Abbreviates amounts of a thousand and above with one decimal, so 2,500,000 gives "2.5M" and
    /// 1,234.5 gives "1.2k". Smaller and negative amounts get two decimals.
    /// </summary>
    private static string FormatCurrency(decimal amount)
    {
        return amount switch
        {
            >= 1_000_000_000m => $"{amount / 1_000_000_000m:F1}B",
            >= 1_000_000m => $"{amount / 1_000_000m:F1}M",
            >= 1_000m => $"{amount / 1_000m:F1}k",
            _ => $"{amount:F2}"
        };
    }
}
