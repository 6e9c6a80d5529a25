/*
 * Renders the /dashboard page for users with the Admin role or the CanViewDashboard permission. On
 * start it loads the default settings, records whether the device has internet access, builds a
 * DashboardOverview for the selected date range through DashboardLocalService and, when online,
 * refreshes the system user count in the background. The page is drawn by a hand-written
 * BuildRenderTree with embedded styles: a welcome banner, a date-range dropdown, stat cards, a
 * JavaScript chart, two conic-gradient donuts, and tables of recent sales and stock alerts.
 * Changing the range rebuilds the overview through ReloadRangeAsync, which, like the first load,
 * sets _chartRenderPending so that OnAfterRenderAsync calls the mirelinDashboardChart.render
 * script once the chart container is in the page.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Networking;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Dashboard;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Dashboard;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Dashboard
{
    /// <summary>
    /// Reached at /dashboard. The class inherits ComponentBase directly and overrides
    /// BuildRenderTree instead of using Razor markup.
    /// </summary>
    [Route("/dashboard")]
    public class Dashboard : ComponentBase
    {
        /// <summary>
        /// JS interop runtime, used only in OnAfterRenderAsync to draw the chart.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        /// <summary>
        /// Supplies the current user's name and email for the banner, and the role and permission
        /// checks behind CanView.
        /// </summary>
        [Inject] private AuthSession AuthSession { get; set; } = default!;
        /// <summary>
        /// Supplies the default settings record, which holds the currency symbol, and the money
        /// formatting used by FormatMoney.
        /// </summary>
        [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
        /// <summary>
        /// Builds the overview for a range key, or for explicit dates when the key is custom, and
        /// refreshes the system user count.
        /// </summary>
        [Inject] private DashboardLocalService DashboardLocalService { get; set; } = default!;

        /// <summary>
        /// Starts true so that the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows the spinner rather than an empty page. OnInitializedAsync clears it
        /// early when the user cannot view the dashboard.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set once in OnInitializedAsync from MAUI Connectivity and never updated afterwards, so
        /// the offline banner and the skipped user-count refresh reflect the state when the page
        /// opened.
        /// </summary>
        private bool _isOnline;
        /// <summary>
        /// True while the range dropdown and its full-screen dismiss button are rendered.
        /// </summary>
        private bool _dateMenuOpen;
        /// <summary>
        /// True while ReloadRangeAsync runs. It disables the filter button and adds the is-loading
        /// class without hiding the current figures.
        /// </summary>
        private bool _filterBusy;
        /// <summary>
        /// Set after each new overview is built, and cleared by OnAfterRenderAsync just before it
        /// calls the chart script. The chart is therefore drawn once per new overview rather than
        /// after every render.
        /// </summary>
        private bool _chartRenderPending;
        /// <summary>
        /// Range key passed to BuildOverviewAsync. It must match one of the keys in RangeLabel and
        /// the menu; thisweek is the initial range and is also what RangeLabel's fallback arm
        /// displays.
        /// </summary>
        private string _range = "thisweek";
        /// <summary>
        /// An empty value means no error; the menu shows the message only when it is not blank.
        /// </summary>
        private string _dateFilterError = "";
        /// <summary>
        /// Bound to the two date inputs but only used once ApplyCustomRangeAsync accepts them. Both
        /// start at today, which gives a one-day range.
        /// </summary>
        private DateTime _customStart = DateTime.Today;
        private DateTime _customEnd = DateTime.Today;
        /// <summary>
        /// Null until the first load completes; BuildRenderTree draws no dashboard content while it
        /// is null.
        /// </summary>
        private DashboardOverview? _overview;
        /// <summary>
        /// Null until OnInitializedAsync loads it; CurrencySymbol and FormatMoney both read it.
        /// </summary>
        private LocalDefaultSetting? _defaultSetting;

        /// <summary>
        /// Checked in OnInitializedAsync, which then skips all loading, and in BuildRenderTree,
        /// which then shows only the permission alert.
        /// </summary>
        private bool CanView =>
            AuthSession.IsInRole("Admin") ||
            AuthSession.HasPermission("CanViewDashboard");

        /// <summary>
        /// Falls back from the full name to the email and then to "User". A full name made only of
        /// spaces counts as missing.
        /// </summary>
        private string DisplayName =>
            !string.IsNullOrWhiteSpace(AuthSession.Current?.FullName)
                ? AuthSession.Current.FullName
                : AuthSession.Current?.Email ?? "User";

        /// <summary>
        /// Prefixes the compact and banner amounts and is passed to the chart script. "$" is used
        /// while settings are not loaded or when the stored symbol is blank.
        /// </summary>
        private string CurrencySymbol =>
            string.IsNullOrWhiteSpace(_defaultSetting?.CurrencySymbol)
                ? "$"
                : _defaultSetting.CurrencySymbol;

        /// <summary>
        /// Runs once per component instance. The order matters: settings load first so the overview
        /// renders with the configured symbol, and the background refresh writes into the overview
        /// that LoadAsync produced.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Without permission nothing is fetched. Clearing _loading lets BuildRenderTree reach
            // the permission alert instead of the spinner.
            if (!CanView)
            {
                _loading = false;
                return;
            }

            _defaultSetting = await DefaultSettingLocalService.GetAsync();

            // Only NetworkAccess.Internet counts as online; limited, local or unknown access all
            // show the offline banner and skip the refresh.
            _isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

            await LoadAsync();

            if (_isOnline)
            {
                // Started without awaiting, so initialisation finishes with the locally computed
                // count. The method catches every exception itself, so the discarded task does not
                // fault.
                _ = RefreshSystemUserCountAsync();
            }
        }

        /// <summary>
        /// Maps the range key to the button caption. Any key not listed, including thisweek, shows
        /// "This Week".
        /// </summary>
        private string RangeLabel => _range switch
        {
            "today" => "Today",
            "yesterday" => "Yesterday",
            "last7" => "Last 7 Days",
            "last30" => "Last 30 Days",
            "last3months" => "Last 3 Months",
            "last6months" => "Last 6 Months",
            "thismonth" => "This Month",
            "lastmonth" => "Last Month",
            "thisyear" => "This Year",
            "custom" => "Custom Range",
            _ => "This Week"
        };

        /// <summary>
        /// Highlights the menu option for the current range; for example, with _range "last30" only
        /// the Last 30 Days item gets the active class.
        /// </summary>
        private string RangeOptionClass(string range) =>
            _range == range ? "active" : string.Empty;

        private void ToggleDateMenu()
        {
            // Opening or closing the menu also clears any earlier custom-range error, so a stale
            // message is not shown when the menu reopens.
            _dateMenuOpen = !_dateMenuOpen;
            _dateFilterError = "";
        }

        /// <summary>
        /// Invoked by the transparent full-screen button rendered behind the open menu, so a click
        /// anywhere outside the menu closes it without changing the range.
        /// </summary>
        private void CloseDateMenu() => _dateMenuOpen = false;

        private async Task SelectRangeAsync(string range)
        {
            _range = range;
            // The menu is closed before reloading, so the render Blazor performs when this handler
            // first yields shows the closed menu and the busy button while the new overview is
            // built.
            _dateMenuOpen = false;
            _dateFilterError = "";
            await ReloadRangeAsync();
        }

        private async Task ApplyCustomRangeAsync()
        {
            // Compares only the date parts. On an invalid pair it returns before touching _range,
            // so the menu stays open with the error and the dashboard keeps the previous range. A
            // start one day after the end is rejected; equal dates give a one-day range.
            if (_customStart.Date > _customEnd.Date)
            {
                _dateFilterError = "Start date cannot be after end date.";
                return;
            }

            // Only a valid pair switches the key to custom, which makes ReloadRangeAsync pass the
            // two dates.
            _range = "custom";
            _dateMenuOpen = false;
            _dateFilterError = "";
            await ReloadRangeAsync();
        }

        /// <summary>
        /// Rebuilds the overview after a range change while keeping the current dashboard on
        /// screen. LoadAsync does the same work but shows the full-page spinner instead.
        /// </summary>
        private async Task ReloadRangeAsync()
        {
            // The filter button stays disabled from here until the finally block. Because picking
            // a range also closes the menu, no second range can be chosen while this build runs.
            _filterBusy = true;
            try
            {
                // Custom is the only key that sends explicit dates; for every other key the
                // service derives the period itself.
                _overview = _range == "custom"
                    ? await DashboardLocalService.BuildOverviewAsync("custom", _customStart, _customEnd)
                    : await DashboardLocalService.BuildOverviewAsync(_range);
                // Set only after a successful build. If BuildOverviewAsync throws, the previous
                // overview and chart stay, and the exception continues to the caller.
                _chartRenderPending = true;
            }
            finally
            {
                // Reset in finally so that a failed build still re-enables the button.
                _filterBusy = false;
            }
        }

        /// <summary>
        /// Builds the first overview behind the spinner. It makes the same custom-versus-preset
        /// choice as ReloadRangeAsync, so either path respects the current _range.
        /// </summary>
        private async Task LoadAsync()
        {
            _loading = true;
            try
            {
                _overview = _range == "custom"
                    ? await DashboardLocalService.BuildOverviewAsync("custom", _customStart, _customEnd)
                    : await DashboardLocalService.BuildOverviewAsync(_range);

                // The chart is drawn after the next render, once its container exists.
                _chartRenderPending = true;
            }
            finally
            {
                // Cleared in finally so the spinner goes away even when the build throws;
                // BuildRenderTree then renders nothing further if no overview exists.
                _loading = false;
            }
        }

        /// <summary>
        /// Runs after every render but acts only when a new overview is waiting to be drawn. The
        /// element id passed to the script is the id of the chart div written by BuildRenderTree.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_chartRenderPending || _overview is null)
            {
                return;
            }

            // Cleared before the awaited JS call, so a render that happens while the call is in
            // flight does not start a second draw of the same data.
            _chartRenderPending = false;
            // Passes the label, full-date, sales and purchase series as separate arrays, together
            // with the currency symbol used in the chart.
            await JS.InvokeVoidAsync(
                "mirelinDashboardChart.render",
                "mirelinMonthlyChart",
                _overview.ChartDayLabels,
                _overview.ChartFullDates,
                _overview.ChartSales,
                _overview.ChartPurchases,
                CurrencySymbol);
        }

        /// <summary>
        /// Refreshes the system user count and updates the displayed card.
        /// Failures are silent and leave the current value displayed.
        /// </summary>
        private async Task RefreshSystemUserCountAsync()
        {
            try
            {
                // The count goes into whichever overview is current when it returns. A null
                // overview means there is no card to show it on, so the value is dropped.
                var count = await DashboardLocalService.RefreshSystemUserCountAsync(default);

                if (_overview is null)
                {
                    return;
                }

                // Only the System Users card reads ActiveSubscriptions, so the chart flag is not
                // set and the chart is not redrawn.
                _overview.ActiveSubscriptions = count;
                // Nothing else re-renders the page when the count arrives. InvokeAsync runs
                // StateHasChanged on the component's dispatcher whatever thread the continuation
                // resumes on.
                await InvokeAsync(StateHasChanged);
            }
            catch
            {
                // Keep the currently displayed count.
            }
        }

        /// <summary>
        /// Gives the full, uncompacted amount used in tables, legends and the money cards' title
        /// tooltips.
        /// </summary>
        private string FormatMoney(decimal v) =>
            DefaultSettingLocalService.FormatMoney(v, _defaultSetting);

        // Compact KPI formatting (15.3K / 1.2M / 3.4B) - full value stays
        // available as the card's title tooltip.
        private string CompactMoney(decimal v)
        {
            // The suffix is chosen from the magnitude, so negative amounts compact the same way:
            // -2,500,000 selects M and renders as the symbol followed by "-2.5M".
            var abs = Math.Abs(v);
            // Thresholds are checked from the largest down. 15,300 is below a million but at least
            // 1,000, so it becomes 15.3 with suffix K, shown as "$15.3K" with the default symbol.
            // Values under 1,000 keep divisor 1 and no suffix.
            var (divisor, suffix) = abs >= 1_000_000_000m ? (1_000_000_000m, "B")
                : abs >= 1_000_000m ? (1_000_000m, "M")
                : abs >= 1_000m ? (1_000m, "K")
                : (1m, "");

            // The 0.# format keeps at most one decimal and drops a trailing zero: 1,200,000 gives
            // "1.2M" and 2,000 gives "2K". The decimal separator follows the current culture.
            return CurrencySymbol + (v / divisor).ToString("0.#") + suffix;
        }

        /// <summary>
        /// Five slice colours indexed by position, both in BuildDonut and for the rows of the
        /// analytics legends, so legend row i matches donut slice i. BuildDonut's Take(5) keeps its
        /// index inside this array.
        /// </summary>
        private static readonly string[] Palette = { "#FA896B", "#5D87FF", "#13DEB9", "#FFAE1F", "#7C5CFC" };

        /// <summary>
        /// Builds one Bootstrap column holding a stat card; cls picks the colour class for both the
        /// card and its icon. The title tooltip is added only when fullValue is non-blank, which is
        /// how the money cards expose the exact amount behind a compact value.
        /// </summary>
        private static RenderFragment StatCard(string cls, string icon, string badge, string label, string value, string? fullValue = null) => b =>
        {
            // Sequence numbers are fixed for each builder call, so the renderer diffs every card
            // the same way; the optional title attribute may simply be absent from the sequence.
            b.OpenElement(0, "div"); b.AddAttribute(1, "class", "col-6 col-sm-6 col-xl-3");
            b.OpenElement(2, "div"); b.AddAttribute(3, "class", "stat-card " + cls);
            if (!string.IsNullOrWhiteSpace(fullValue)) { b.AddAttribute(4, "title", fullValue); }
            b.OpenElement(5, "div"); b.AddAttribute(6, "class", "d-flex align-items-start justify-content-between mb-3");
            b.OpenElement(7, "div"); b.AddAttribute(8, "class", "stat-icon " + cls);
            b.OpenElement(9, "i"); b.AddAttribute(10, "class", "ti " + icon); b.CloseElement();
            b.CloseElement();
            b.OpenElement(11, "span"); b.AddAttribute(12, "class", "stat-badge"); b.AddContent(13, badge); b.CloseElement();
            b.CloseElement();
            b.OpenElement(14, "div"); b.AddAttribute(15, "class", "stat-label"); b.AddContent(16, label); b.CloseElement();
            b.OpenElement(17, "div"); b.AddAttribute(18, "class", "stat-value"); b.AddContent(19, value); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        };

        /// <summary>
        /// Turns up to five values into a CSS conic-gradient string used as the donut's background.
        /// Each value becomes a slice whose start and end are running percentages of the total.
        /// </summary>
        private static string BuildDonut(IEnumerable<decimal> source)
        {
            // Absolute values keep a negative amount from shrinking the total or producing a
            // backwards slice. Any value after the fifth is ignored.
            var values = source.Take(5).Select(Math.Abs).ToList();
            var total = values.Sum();

            // An empty list or all-zero values would divide by zero below, so a plain grey
            // background is returned instead.
            if (total <= 0)
            {
                return "#edf0f4";
            }

            var parts = new List<string>();
            var from = 0m;
            for (var i = 0; i < values.Count; i++)
            {
                // Worked example: values 30, 10 and 60 give a total of 100 and slices 0%–30%,
                // 30%–40% and 40%–100%. The last end always reaches 100% because it is the full
                // sum divided by the total.
                var start = from / total * 100;
                from += values[i];
                var end = from / total * 100;
                // Each part is a colour with a start stop and an end stop, which draws a
                // hard-edged segment; 0.## limits each stop to two decimals.
                parts.Add($"{Palette[i]} {start:0.##}% {end:0.##}%");
            }

            // Parts are joined with commas, for example conic-gradient(#FA896B 0% 30%,#5D87FF 30%
            // 40%,…).
            return "conic-gradient(" + string.Join(',', parts) + ")";
        }

        /// <summary>
        /// Stylesheet emitted as raw markup on every render. Its rules are scoped under the
        /// mirelin-dashboard class, except for the chart tooltip class. The c-* classes set the
        /// --accent and --soft variables that StatCard relies on, and the later z-index rules
        /// override the earlier ones for the date filter pieces.
        /// </summary>
        private const string DashboardStyles = "<style>\r\n    .mirelin-dashboard{--brand:#FA896B;--brand-dark:#e0714f;--radius-lg:14px;--radius-md:10px;--shadow-sm:0 2px 8px rgba(0,0,0,.06);--shadow-md:0 4px 20px rgba(0,0,0,.09)}\r\n    .mirelin-dashboard .dash-welcome{background:linear-gradient(135deg,#FA896B 0%,#f0633d 45%,#d94f28 100%);border-radius:var(--radius-lg);overflow:hidden;position:relative;padding:28px 32px;color:#fff}\r\n    .mirelin-dashboard .dash-welcome:before{content:\"\";position:absolute;inset:0;background-image:radial-gradient(circle at 80% 20%,rgba(255,255,255,.12),transparent 50%),radial-gradient(circle at 10% 80%,rgba(255,255,255,.08),transparent 40%);pointer-events:none}\r\n    .mirelin-dashboard .dash-welcome:after{content:\"\";position:absolute;right:-60px;bottom:-60px;width:260px;height:260px;border-radius:50%;background:rgba(255,255,255,.06)}\r\n    .mirelin-dashboard .dash-welcome-avatar{width:48px;height:48px;border-radius:50%;border:2.5px solid rgba(255,255,255,.45);object-fit:cover;box-shadow:0 0 0 4px rgba(255,255,255,.12)}\r\n    .mirelin-dashboard .dash-welcome-name{font-size:1.15rem;font-weight:700;margin:0}.mirelin-dashboard .dash-welcome-sub{font-size:.78rem;opacity:.75;margin:0}\r\n    .mirelin-dashboard .dash-kpi-pill{background:rgba(255,255,255,.14);border:1px solid rgba(255,255,255,.22);border-radius:10px;padding:11px 18px;min-width:130px;backdrop-filter:blur(6px)}\r\n    .mirelin-dashboard .kpi-val{font-size:1.25rem;font-weight:800;color:#fff;line-height:1.1}.mirelin-dashboard .kpi-lbl{font-size:.7rem;opacity:.7;text-transform:uppercase;letter-spacing:.7px;margin-top:2px}\r\n    .mirelin-dashboard .dash-deco-panel{position:relative;height:150px}.mirelin-dashboard .deco-ring{position:absolute;border-radius:50%;display:flex;flex-direction:column;align-items:center;justify-content:center;border:1.5px solid rgba(255,255,255,.25);background:rgba(255,255,255,.14);box-shadow:0 8px 24px rgba(0,0,0,.12);text-align:center}.mirelin-dashboard .r-lg{width:110px;height:110px;right:0;top:20px}.mirelin-dashboard .r-md{width:82px;height:82px;right:118px;top:5px}.mirelin-dashboard .r-sm{width:66px;height:66px;right:108px;bottom:0}.mirelin-dashboard .dr-val{font-size:.85rem;font-weight:800;color:#fff}.mirelin-dashboard .dr-lbl{font-size:.55rem;text-transform:uppercase;letter-spacing:.5px;color:rgba(255,255,255,.7)}\r\n    .mirelin-dashboard .dash-filter-row{display:flex;align-items:center;justify-content:space-between;gap:12px;margin-bottom:14px}.mirelin-dashboard .section-head{font-size:.72rem;font-weight:700;text-transform:uppercase;letter-spacing:1.2px;color:#8a99b0;display:flex;align-items:center;gap:8px;flex:1 1 auto;min-width:180px}.mirelin-dashboard .section-head:before{content:\"\";width:3px;height:14px;background:var(--brand);border-radius:2px}\r\n    .mirelin-dashboard .dash-date-filter{position:relative;z-index:1300}.mirelin-dashboard .dash-date-dismiss{position:fixed;inset:0;z-index:1290;border:0;background:transparent;padding:0}.mirelin-dashboard .dash-date-btn{position:relative;z-index:1301;background:linear-gradient(135deg,#FA896B 0%,#ff7a12 100%);color:#fff;border:1px solid #ff8a2a;box-shadow:0 4px 12px rgba(250,137,107,.25);border-radius:10px;padding:9px 14px;font-size:.82rem;font-weight:700;min-width:150px;display:inline-flex;align-items:center;justify-content:center;gap:7px}.mirelin-dashboard .dash-date-btn:hover,.mirelin-dashboard .dash-date-btn:focus{color:#fff;background:linear-gradient(135deg,#f87952 0%,#f36f08 100%);border-color:#f36f08;box-shadow:0 6px 18px rgba(250,137,107,.34)}.mirelin-dashboard .dash-date-btn.is-loading{cursor:wait;opacity:.72}.mirelin-dashboard .dash-date-menu{display:block;position:absolute;right:0;top:calc(100% + 7px);z-index:1302;border:1px solid #eef0f4;border-radius:12px;box-shadow:0 8px 32px rgba(0,0,0,.12);padding:10px;min-width:220px;background:#fff}.mirelin-dashboard .dash-date-menu .dropdown-item{border-radius:7px;color:#334155;font-size:.82rem;padding:8px 11px;margin-bottom:2px;background:transparent;border:0;text-align:left;width:100%}.mirelin-dashboard .dash-date-menu .dropdown-item:hover{background:rgba(250,137,107,.10);color:var(--brand-dark)}.mirelin-dashboard .dash-date-menu .dropdown-item.active{background:#ff8a12;color:#fff;font-weight:700}.mirelin-dashboard .dash-custom-box{padding:8px 0 0}.mirelin-dashboard .dash-custom-label{font-size:.78rem;font-weight:700;color:#334155;margin-bottom:7px;padding:0 2px}.mirelin-dashboard .dash-custom-box .form-control{height:32px;font-size:.78rem;border-radius:7px;border-color:#dce3ee}.mirelin-dashboard .dash-custom-box .form-text{font-size:.72rem;color:#8a99b0;margin:3px 0}.mirelin-dashboard .dash-apply-date{width:30px;height:30px;border-radius:8px;padding:0;display:inline-flex;align-items:center;justify-content:center;background:#ff8a12;border-color:#ff8a12;color:#fff;margin-top:5px}.mirelin-dashboard .dash-apply-date:hover{background:#f07800;border-color:#f07800;color:#fff}.mirelin-dashboard .dash-date-error{font-size:.7rem;color:#dc3545;margin-top:6px}\r\n    .mirelin-dashboard .dash-date-filter{z-index:10}.mirelin-dashboard .dash-date-dismiss{z-index:8}.mirelin-dashboard .dash-date-btn{z-index:11}.mirelin-dashboard .dash-date-menu{z-index:12}\r\n    .mirelin-dashboard .stat-card{border-radius:var(--radius-lg);border:0;box-shadow:var(--shadow-sm);padding:22px 22px 18px;background:#fff;height:100%;position:relative;overflow:hidden}.mirelin-dashboard .stat-card:after{content:\"\";position:absolute;top:0;left:0;right:0;height:3px;background:var(--accent)}\r\n    .mirelin-dashboard .stat-icon{width:42px;height:42px;border-radius:11px;display:flex;align-items:center;justify-content:center;font-size:1.35rem;color:var(--accent);background:var(--soft)}.mirelin-dashboard .stat-label{font-size:.72rem;color:#8a99b0;text-transform:uppercase;letter-spacing:.55px;font-weight:600}.mirelin-dashboard .stat-value{font-size:1.3rem;font-weight:800;color:#1e293b;margin-top:3px}.mirelin-dashboard .stat-badge{font-size:.62rem;font-weight:700;padding:3px 7px;border-radius:20px;background:var(--soft);color:var(--accent)}\r\n    .mirelin-dashboard .c-primary{--accent:#5D87FF;--soft:rgba(93,135,255,.12)}.mirelin-dashboard .c-secondary{--accent:#49BEFF;--soft:rgba(73,190,255,.12)}.mirelin-dashboard .c-success{--accent:#13DEB9;--soft:rgba(19,222,185,.12)}.mirelin-dashboard .c-warning{--accent:#FFAE1F;--soft:rgba(255,174,31,.12)}.mirelin-dashboard .c-danger{--accent:#FA896B;--soft:rgba(250,137,107,.12)}.mirelin-dashboard .c-info{--accent:#539BFF;--soft:rgba(83,155,255,.12)}.mirelin-dashboard .c-indigo{--accent:#7C5CFC;--soft:rgba(124,92,252,.12)}.mirelin-dashboard .c-teal{--accent:#20C997;--soft:rgba(32,201,151,.12)}\r\n    .mirelin-dashboard .chart-card,.mirelin-dashboard .tbl-card{background:#fff;border-radius:var(--radius-lg);box-shadow:var(--shadow-sm);border:1px solid #edf0f4;padding:22px;height:100%}.mirelin-dashboard .tbl-card{padding:0;overflow:hidden}.mirelin-dashboard .chart-title{font-size:.95rem;font-weight:700;color:#1e293b}.mirelin-dashboard .chart-sub{font-size:.72rem;color:#8a99b0}.mirelin-dashboard .chart-legend-pill{font-size:.68rem;color:#64748b;border:1px solid #edf0f4;border-radius:20px;padding:5px 10px}.mirelin-dashboard .legend-dot{display:inline-block;width:7px;height:7px;border-radius:50%;margin-right:5px}\r\n    .mirelin-dashboard .month-chart{height:340px;min-width:0}.mirelin-dashboard .donut{width:170px;height:170px;border-radius:50%;position:relative;margin:auto}.mirelin-dashboard .donut:after{content:\"\";position:absolute;inset:36px;background:#fff;border-radius:50%}.mirelin-dashboard .analytics-legend{list-style:none;margin:18px 0 0;padding:0}.mirelin-dashboard .analytics-legend li{display:flex;justify-content:space-between;gap:10px;padding:6px 0;border-bottom:1px solid #f1f3f6;font-size:.78rem}\n    .mirelin-dashboard-tooltip{padding:12px 16px;font-size:12px;font-family:'Segoe UI',sans-serif;background:#fff;border-radius:10px;box-shadow:0 4px 20px rgba(0,0,0,.12);border-top:3px solid #FA896B;min-width:180px}.mirelin-dashboard-tooltip strong{display:block;color:#1e293b;margin-bottom:8px;font-size:11px;text-transform:uppercase;letter-spacing:.5px}.mirelin-dashboard-tooltip span{display:flex;align-items:center;gap:8px;margin-top:5px;color:#64748b}.mirelin-dashboard-tooltip i{width:8px;height:8px;border-radius:50%;display:inline-block;flex-shrink:0}.mirelin-dashboard-tooltip b{margin-left:auto}\n    .mirelin-dashboard .tbl-head{display:flex;align-items:center;justify-content:space-between;padding:18px 20px;border-bottom:1px solid #edf0f4}.mirelin-dashboard .tbl-title{margin:0;font-size:.9rem;font-weight:700}.mirelin-dashboard .tbl-card table th{font-size:.68rem;text-transform:uppercase;letter-spacing:.45px;color:#8a99b0;background:#fafbfc;padding:11px 16px}.mirelin-dashboard .tbl-card table td{font-size:.8rem;padding:12px 16px}.mirelin-dashboard .px-badge{font-size:.65rem;font-weight:700;padding:4px 8px;border-radius:20px}.mirelin-dashboard .px-badge-success{background:rgba(19,222,185,.12);color:#0b947c}.mirelin-dashboard .px-badge-warning{background:rgba(255,174,31,.14);color:#b97500}.mirelin-dashboard .px-badge-danger{background:rgba(250,137,107,.14);color:#d95c3d}.mirelin-dashboard .px-badge-info{background:rgba(83,155,255,.12);color:#3175cc}\r\n    .mirelin-dashboard .stock-bar-wrap{width:90px;height:6px;background:#edf0f4;border-radius:6px;overflow:hidden}.mirelin-dashboard .stock-bar{height:100%;border-radius:6px}\r\n    @media(max-width:576px){.mirelin-dashboard .dash-welcome{padding:20px 18px}.mirelin-dashboard .dash-kpi-pill{min-width:110px}.mirelin-dashboard .chart-card{padding:16px}.mirelin-dashboard .dash-filter-row{align-items:stretch}.mirelin-dashboard .dash-date-filter,.mirelin-dashboard .dash-date-btn{width:100%}.mirelin-dashboard .dash-date-menu{left:0;right:0;min-width:100%}}\r\n</style>";

        /// <summary>
        /// Draws the page by hand with RenderTreeBuilder. Sequence numbers are constants tied to
        /// each source position so the renderer can match elements between renders, and loop rows
        /// reuse the same numbers. The title and stylesheet always render; after them comes the
        /// permission alert, the spinner, nothing, or the dashboard, in that order of precedence.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            b.OpenComponent<PageTitle>(0);
            // PageTitle receives its text through a ChildContent fragment, setting the document
            // title to Dashboard.
            b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Dashboard")));
            b.CloseComponent();
            b.AddMarkupContent(4, DashboardStyles);

            if (!CanView)
            {
                b.AddMarkupContent(5, "<div class=\"alert alert-danger\">You do not have permission to view the Dashboard.</div>");
                return;
            }

            if (_loading)
            {
                b.AddMarkupContent(6, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\"></div></div>");
                return;
            }

            if (_overview is null)
            {
                // Reached when loading has finished without an overview, so only the title and
                // styles are rendered.
                return;
            }

            var overview = _overview;
            // Both donuts are computed once per render from the current overview: customers are
            // weighted by amount and products by quantity.
            var customerDonut = BuildDonut(overview.TopCustomers.Select(x => x.TotalAmount));
            var productDonut = BuildDonut(overview.TopProducts.Select(x => x.TotalQuantity));
            // The sign is dropped here and shown instead by the trending icon in the banner. For
            // example, -12.34 renders as "12.3" next to ti-trending-down.
            var performance = Math.Abs(overview.Performance).ToString("0.#");

            // Root wrapper; its mirelin-dashboard class is what scopes the rules in
            // DashboardStyles.
            b.OpenElement(7, "div"); b.AddAttribute(8, "class", "mirelin-dashboard container-fluid px-0");

            // Welcome banner
            b.OpenElement(9, "div"); b.AddAttribute(10, "class", "dash-welcome mb-4");
            b.OpenElement(11, "div"); b.AddAttribute(12, "class", "row align-items-center g-3");
            b.OpenElement(13, "div"); b.AddAttribute(14, "class", "col-lg-7 position-relative");
            b.OpenElement(15, "div"); b.AddAttribute(16, "class", "d-flex align-items-center gap-3 mb-4");
            b.AddMarkupContent(17, "<img src=\"images/products/default.jpg\" class=\"dash-welcome-avatar\" alt=\"avatar\">");
            b.OpenElement(18, "div");
            b.OpenElement(19, "p"); b.AddAttribute(20, "class", "dash-welcome-name");
            b.AddContent(21, "Welcome back, "); b.AddContent(22, DisplayName); b.AddMarkupContent(23, " 👋");
            b.CloseElement();
            b.OpenElement(24, "p"); b.AddAttribute(25, "class", "dash-welcome-sub");
            // Weekday and date come from the device clock and current culture at render time, not
            // from the selected range.
            b.AddContent(26, DateTime.Now.ToString("dddd, dd/MM/yyyy"));
            b.AddMarkupContent(27, " &nbsp;·&nbsp; Here's what's happening today");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(28, "div"); b.AddAttribute(29, "class", "d-flex flex-wrap gap-3");
            b.OpenElement(30, "div"); b.AddAttribute(31, "class", "dash-kpi-pill");
            b.OpenElement(32, "div"); b.AddAttribute(33, "class", "kpi-val");
            // Today's and the month's figures are written as the overview holds them after the
            // currency symbol, without passing through FormatMoney or CompactMoney.
            b.AddContent(34, CurrencySymbol); b.AddContent(35, overview.FormattedTodaySales); b.AddContent(36, " ");
            // Zero performance counts as an upward trend.
            b.OpenElement(37, "i"); b.AddAttribute(38, "class", "ti " + (overview.Performance >= 0 ? "ti-trending-up" : "ti-trending-down")); b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(39, "<div class=\"kpi-lbl\">Today's Sales</div>");
            b.CloseElement();
            b.OpenElement(40, "div"); b.AddAttribute(41, "class", "dash-kpi-pill");
            b.OpenElement(42, "div"); b.AddAttribute(43, "class", "kpi-val");
            b.AddContent(44, performance); b.AddContent(45, "%");
            b.CloseElement();
            b.AddMarkupContent(46, "<div class=\"kpi-lbl\">vs Yesterday</div>");
            b.CloseElement();
            b.OpenElement(47, "div"); b.AddAttribute(48, "class", "dash-kpi-pill");
            b.OpenElement(49, "div"); b.AddAttribute(50, "class", "kpi-val");
            b.AddContent(51, CurrencySymbol); b.AddContent(52, overview.MonthlySales);
            b.CloseElement();
            b.AddMarkupContent(53, "<div class=\"kpi-lbl\">Month Sales</div>");
            b.CloseElement();
            b.OpenElement(54, "div"); b.AddAttribute(55, "class", "dash-kpi-pill");
            b.OpenElement(56, "div"); b.AddAttribute(57, "class", "kpi-val");
            b.AddContent(58, CurrencySymbol); b.AddContent(59, overview.MonthlyPurchases);
            b.CloseElement();
            b.AddMarkupContent(60, "<div class=\"kpi-lbl\">Month Purchases</div>");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Decorative rings repeat today's sales, month sales and performance; d-none
            // d-lg-block hides them below the lg breakpoint.
            b.OpenElement(61, "div"); b.AddAttribute(62, "class", "col-lg-5 d-none d-lg-block");
            b.OpenElement(63, "div"); b.AddAttribute(64, "class", "dash-deco-panel");
            b.OpenElement(65, "div"); b.AddAttribute(66, "class", "deco-ring r-lg");
            b.OpenElement(67, "div"); b.AddAttribute(68, "class", "dr-val");
            b.AddContent(69, CurrencySymbol); b.AddContent(70, overview.FormattedTodaySales);
            b.CloseElement();
            b.AddMarkupContent(71, "<div class=\"dr-lbl\">Today</div>");
            b.CloseElement();
            b.OpenElement(72, "div"); b.AddAttribute(73, "class", "deco-ring r-md");
            b.OpenElement(74, "div"); b.AddAttribute(75, "class", "dr-val");
            b.AddContent(76, CurrencySymbol); b.AddContent(77, overview.MonthlySales);
            b.CloseElement();
            b.AddMarkupContent(78, "<div class=\"dr-lbl\">Sales</div>");
            b.CloseElement();
            b.OpenElement(79, "div"); b.AddAttribute(80, "class", "deco-ring r-sm");
            b.OpenElement(81, "div"); b.AddAttribute(82, "class", "dr-val");
            b.AddContent(83, performance); b.AddContent(84, "%");
            b.CloseElement();
            b.AddMarkupContent(85, "<div class=\"dr-lbl\">Perf.</div>");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            if (!_isOnline)
            {
                // Driven by the connectivity snapshot taken at initialisation.
                b.AddMarkupContent(86, "<div class=\"alert alert-warning\"><i class=\"ti ti-wifi-off me-1\"></i> You're offline - figures are computed from data already synced to this device.</div>");
            }

            // Date range filter
            b.OpenElement(87, "div"); b.AddAttribute(88, "class", "dash-filter-row flex-wrap");
            b.AddMarkupContent(89, "<div class=\"section-head\">Overview</div>");
            b.OpenElement(90, "div"); b.AddAttribute(91, "class", "dash-date-filter");

            // The dismiss button is rendered before the toggle and the menu. The scoped styles
            // make it a fixed, full-viewport transparent layer stacked beneath them, so a click
            // outside the menu lands on it and calls CloseDateMenu.
            if (_dateMenuOpen)
            {
                b.OpenElement(92, "button");
                b.AddAttribute(93, "type", "button");
                b.AddAttribute(94, "class", "dash-date-dismiss");
                b.AddAttribute(95, "aria-label", "Close date range menu");
                b.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDateMenu));
                b.CloseElement();
            }

            b.OpenElement(97, "button");
            b.AddAttribute(98, "type", "button");
            // While busy, the button gets the is-loading class, which fades it and shows a wait
            // cursor, plus the disabled attribute; Blazor omits disabled entirely when the bool is
            // false.
            b.AddAttribute(99, "class", "btn dash-date-btn " + (_filterBusy ? "is-loading" : ""));
            b.AddAttribute(100, "disabled", _filterBusy);
            b.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDateMenu));
            b.AddAttribute(102, "aria-expanded", _dateMenuOpen);
            b.AddMarkupContent(103, "<i class=\"ti ti-calendar\"></i>\r\n                    ");
            b.OpenElement(104, "span"); b.AddContent(105, RangeLabel); b.CloseElement();
            b.AddMarkupContent(106, "\r\n                    <i class=\"ti ti-chevron-down\"></i>");
            b.CloseElement();

            if (_dateMenuOpen)
            {
                b.OpenElement(107, "div"); b.AddAttribute(108, "class", "dropdown-menu dropdown-menu-end dash-date-menu");
                // Keeps clicks inside the menu, including those on the date inputs, from bubbling
                // to the menu's ancestors.
                b.AddEventStopPropagationAttribute(109, "onclick", true);

                // Local helper that emits one menu button. Each call reuses the same sequence
                // numbers, as loop rows do, and its lambda captures its own range key, so each
                // button selects its own range.
                void RangeOption(string range, string label)
                {
                    b.OpenElement(110, "button");
                    b.AddAttribute(111, "type", "button");
                    b.AddAttribute(112, "class", "dropdown-item " + RangeOptionClass(range));
                    b.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectRangeAsync(range)));
                    b.AddContent(114, label);
                    b.CloseElement();
                }

                // These keys must match those in RangeLabel. Custom is not listed because it is
                // chosen only through the apply button.
                RangeOption("today", "Today");
                RangeOption("yesterday", "Yesterday");
                RangeOption("thisweek", "This Week");
                RangeOption("last7", "Last 7 Days");
                RangeOption("last30", "Last 30 Days");
                RangeOption("last3months", "Last 3 Months");
                RangeOption("last6months", "Last 6 Months");
                RangeOption("thismonth", "This Month");
                RangeOption("lastmonth", "Last Month");
                RangeOption("thisyear", "This Year");

                b.AddMarkupContent(169, "<div class=\"dropdown-divider\"></div>");
                b.OpenElement(170, "div"); b.AddAttribute(171, "class", "dash-custom-box");
                b.AddMarkupContent(172, "<div class=\"dash-custom-label\">Custom Range</div>");

                b.OpenElement(173, "input");
                b.AddAttribute(174, "type", "date");
                b.AddAttribute(175, "class", "form-control");
                // HTML date inputs exchange values as yyyy-MM-dd, so the value is formatted and
                // parsed with that pattern in the invariant culture, whatever the device locale.
                b.AddAttribute(176, "value", BindConverter.FormatValue(_customStart, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                // The binder assigns the parsed date on change, and SetUpdatesAttributeName tells
                // the renderer that this handler updates value, keeping the input in step with the
                // field. Nothing reloads until the apply button is pressed.
                b.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, value => _customStart = value, _customStart, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();

                b.AddMarkupContent(179, "<div class=\"form-text\">to</div>");

                b.OpenElement(180, "input");
                b.AddAttribute(181, "type", "date");
                b.AddAttribute(182, "class", "form-control");
                b.AddAttribute(183, "value", BindConverter.FormatValue(_customEnd, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                // Same binding as the start date, writing _customEnd instead.
                b.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, value => _customEnd = value, _customEnd, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                b.SetUpdatesAttributeName("value");
                b.CloseElement();

                b.OpenElement(186, "button");
                b.AddAttribute(187, "type", "button");
                b.AddAttribute(188, "class", "btn dash-apply-date");
                b.AddAttribute(189, "title", "Apply custom range");
                // Validation happens only here, so an end before the start is caught on apply, not
                // while typing.
                b.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyCustomRangeAsync));
                b.AddMarkupContent(191, "<i class=\"ti ti-check\"></i>");
                b.CloseElement();

                // The error line appears inside the menu, which ApplyCustomRangeAsync leaves open
                // on failure.
                if (!string.IsNullOrWhiteSpace(_dateFilterError))
                {
                    b.OpenElement(192, "div"); b.AddAttribute(193, "class", "dash-date-error");
                    b.AddContent(194, _dateFilterError);
                    b.CloseElement();
                }

                b.CloseElement();
                b.CloseElement();
            }

            b.CloseElement();
            b.CloseElement();

            // Stat cards
            b.OpenElement(196, "div"); b.AddAttribute(197, "class", "row g-3 mb-4");
            // Count cards show plain integers. The money cards show CompactMoney as the value and
            // the full FormatMoney string as the tooltip.
            b.AddContent(198, StatCard("c-primary", "ti-users", "Active", "Total Customers", overview.TotalCustomers.ToString()));
            b.AddContent(200, StatCard("c-secondary", "ti-truck", "Active", "Total Suppliers", overview.TotalSuppliers.ToString()));
            b.AddContent(202, StatCard("c-success", "ti-cash", "Revenue", "Total Sales", CompactMoney(overview.TotalSales), FormatMoney(overview.TotalSales)));
            b.AddContent(204, StatCard("c-warning", "ti-shopping-cart", "Spend", "Total Purchases", CompactMoney(overview.TotalPurchases), FormatMoney(overview.TotalPurchases)));
            b.AddContent(206, StatCard("c-danger", "ti-wallet", "Cost", "Total Expenses", CompactMoney(overview.TotalExpenses), FormatMoney(overview.TotalExpenses)));
            b.AddContent(208, StatCard("c-info", "ti-reload", "Returns", "Sale Returns", CompactMoney(overview.TotalSaleReturns), FormatMoney(overview.TotalSaleReturns)));
            b.AddContent(210, StatCard("c-indigo", "ti-package", "Returns", "Purchase Returns", CompactMoney(overview.TotalPurchaseReturns), FormatMoney(overview.TotalPurchaseReturns)));
            // ActiveSubscriptions is the value RefreshSystemUserCountAsync replaces in the
            // background, so this card can change after the first render.
            b.AddContent(212, StatCard("c-teal", "ti-user-check", "Users", "System Users", overview.ActiveSubscriptions.ToString()));
            b.CloseElement();

            // Monthly chart
            b.OpenElement(214, "div"); b.AddAttribute(215, "class", "chart-card mb-4");
            b.OpenElement(216, "div"); b.AddAttribute(217, "class", "d-flex align-items-start justify-content-between flex-wrap gap-2 mb-3");
            b.OpenElement(218, "div");
            b.AddMarkupContent(219, "<div class=\"chart-title\">Monthly Sales &amp; Purchases</div>");
            b.OpenElement(220, "div"); b.AddAttribute(221, "class", "chart-sub");
            // The subtitle names the current calendar month from the device clock.
            b.AddContent(222, "Day-by-day breakdown for "); b.AddContent(223, DateTime.Now.ToString("MMMM yyyy"));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(224, "div"); b.AddAttribute(225, "class", "d-flex gap-2");
            b.OpenElement(226, "span"); b.AddAttribute(227, "class", "chart-legend-pill");
            b.AddMarkupContent(228, "<span class=\"legend-dot\" style=\"background:#FA896B\"></span>Sales ");
            b.OpenElement(229, "strong"); b.AddContent(230, CurrencySymbol); b.AddContent(231, overview.MonthlySales); b.CloseElement();
            b.CloseElement();
            b.OpenElement(232, "span"); b.AddAttribute(233, "class", "chart-legend-pill");
            b.AddMarkupContent(234, "<span class=\"legend-dot\" style=\"background:#5D87FF\"></span>Purchases ");
            b.OpenElement(235, "strong"); b.AddContent(236, CurrencySymbol); b.AddContent(237, overview.MonthlyPurchases); b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            // Blazor renders this div empty, and the chart script draws into it using its id.
            b.AddMarkupContent(238, "<div id=\"mirelinMonthlyChart\" class=\"month-chart\"></div>");
            b.CloseElement();

            // Analytics
            b.AddMarkupContent(240, "<div class=\"section-head mb-3\">Analytics</div>");
            b.OpenElement(241, "div"); b.AddAttribute(242, "class", "row g-3 mb-4");

            b.OpenElement(243, "div"); b.AddAttribute(244, "class", "col-md-6");
            b.OpenElement(245, "div"); b.AddAttribute(246, "class", "chart-card");
            b.AddMarkupContent(247, "<div class=\"chart-title\">Top 5 Customers</div>");
            b.AddMarkupContent(248, "<div class=\"chart-sub mb-3\">By total purchase value</div>");
            // The background is the conic-gradient string, or plain grey when BuildDonut found
            // nothing to draw; the CSS :after circle cuts the pie into a ring.
            b.OpenElement(249, "div"); b.AddAttribute(250, "class", "donut"); b.AddAttribute(251, "style", "background:" + customerDonut); b.CloseElement();
            b.OpenElement(252, "ul"); b.AddAttribute(253, "class", "analytics-legend");
            // An empty list keeps the grey ring and shows a single placeholder row.
            if (overview.TopCustomers.Count == 0)
            {
                b.AddMarkupContent(254, "<li><span>No data for this range.</span></li>");
            }
            else
            {
                for (var i = 0; i < overview.TopCustomers.Count; i++)
                {
                    b.OpenElement(255, "li");
                    b.OpenElement(256, "span");
                    // Row i uses Palette[i], the same colour BuildDonut gave slice i.
                    b.OpenElement(257, "span"); b.AddAttribute(258, "class", "legend-dot"); b.AddAttribute(259, "style", "background:" + Palette[i]); b.CloseElement();
                    b.AddContent(260, overview.TopCustomers[i].CustomerName);
                    b.CloseElement();
                    b.OpenElement(261, "strong"); b.AddContent(262, FormatMoney(overview.TopCustomers[i].TotalAmount)); b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(263, "div"); b.AddAttribute(264, "class", "col-md-6");
            b.OpenElement(265, "div"); b.AddAttribute(266, "class", "chart-card");
            b.AddMarkupContent(267, "<div class=\"chart-title\">Top 5 Selling Products</div>");
            b.AddMarkupContent(268, "<div class=\"chart-sub mb-3\">By quantity sold</div>");
            b.OpenElement(269, "div"); b.AddAttribute(270, "class", "donut"); b.AddAttribute(271, "style", "background:" + productDonut); b.CloseElement();
            b.OpenElement(272, "ul"); b.AddAttribute(273, "class", "analytics-legend");
            if (overview.TopProducts.Count == 0)
            {
                b.AddMarkupContent(274, "<li><span>No data for this range.</span></li>");
            }
            else
            {
                for (var i = 0; i < overview.TopProducts.Count; i++)
                {
                    b.OpenElement(275, "li");
                    b.OpenElement(276, "span");
                    b.OpenElement(277, "span"); b.AddAttribute(278, "class", "legend-dot"); b.AddAttribute(279, "style", "background:" + Palette[i]); b.CloseElement();
                    b.AddContent(280, overview.TopProducts[i].ProductName);
                    b.CloseElement();
                    // Quantities show up to two decimals, with trailing zeros dropped.
                    b.OpenElement(281, "strong"); b.AddContent(282, overview.TopProducts[i].TotalQuantity.ToString("0.##")); b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Recent sales
            b.AddMarkupContent(284, "<div class=\"section-head mb-3\">Recent Activity</div>");
            b.OpenElement(285, "div"); b.AddAttribute(286, "class", "tbl-card mb-4");
            b.AddMarkupContent(287, "<div class=\"tbl-head\"><h6 class=\"tbl-title\"><i class=\"ti ti-receipt me-2\" style=\"color:var(--brand)\"></i>Recent Sales</h6><span class=\"chart-sub\">Last 5 transactions</span></div>");
            b.OpenElement(288, "div"); b.AddAttribute(289, "class", "table-responsive");
            b.OpenElement(290, "table"); b.AddAttribute(291, "class", "table mb-0");
            b.AddMarkupContent(292, "<thead><tr><th>#</th><th>Customer</th><th>Store</th><th>Status</th><th>Grand Total</th><th>Paid</th><th class=\"text-center\">Payment</th></tr></thead>");
            b.OpenElement(293, "tbody");
            if (overview.RecentSales.Count == 0)
            {
                // The empty row spans all seven header columns.
                b.AddMarkupContent(294, "<tr><td colspan=\"7\" class=\"text-center py-4 text-muted\">No recent sales available.</td></tr>");
            }
            else
            {
                for (var i = 0; i < overview.RecentSales.Count; i++)
                {
                    var sale = overview.RecentSales[i];
                    b.OpenElement(295, "tr");
                    // Row numbers are 1-based positions in the list.
                    b.OpenElement(296, "td"); b.AddContent(297, i + 1); b.CloseElement();
                    b.OpenElement(298, "td"); b.OpenElement(299, "strong"); b.AddContent(300, sale.CustomerName); b.CloseElement(); b.CloseElement();
                    b.OpenElement(301, "td"); b.AddContent(302, sale.StoreName); b.CloseElement();
                    b.OpenElement(303, "td");
                    // Every sale status uses the success badge; only the payment badge changes
                    // colour.
                    b.OpenElement(304, "span"); b.AddAttribute(305, "class", "px-badge px-badge-success"); b.AddContent(306, sale.Status); b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(307, "td"); b.OpenElement(308, "strong"); b.AddContent(309, FormatMoney(sale.GrandTotal)); b.CloseElement(); b.CloseElement();
                    b.OpenElement(310, "td"); b.AddContent(311, FormatMoney(sale.PaidAmount)); b.CloseElement();
                    b.OpenElement(312, "td"); b.AddAttribute(313, "class", "text-center");
                    // Only an exact, case-sensitive "Paid" gives the info badge; any other payment
                    // status gets the warning badge.
                    b.OpenElement(314, "span"); b.AddAttribute(315, "class", "px-badge " + (sale.PaymentStatus == "Paid" ? "px-badge-info" : "px-badge-warning")); b.AddContent(316, sale.PaymentStatus); b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Stock alerts
            b.OpenElement(318, "div"); b.AddAttribute(319, "class", "tbl-card mb-4");
            b.OpenElement(320, "div"); b.AddAttribute(321, "class", "tbl-head");
            b.OpenElement(322, "h6"); b.AddAttribute(323, "class", "tbl-title");
            b.AddMarkupContent(324, "<i class=\"ti ti-alert-triangle me-2\" style=\"color:#FFAE1F\"></i>Stock Alerts ");
            // The count badge appears only when there is at least one alert.
            if (overview.StockAlerts.Count > 0)
            {
                b.OpenElement(325, "span"); b.AddAttribute(326, "class", "ms-2 px-badge px-badge-warning");
                b.AddContent(327, overview.StockAlerts.Count); b.AddContent(328, " low");
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(329, "<span class=\"chart-sub\">Products below reorder level</span>");
            b.CloseElement();
            b.OpenElement(330, "div"); b.AddAttribute(331, "class", "table-responsive");
            b.OpenElement(332, "table"); b.AddAttribute(333, "class", "table mb-0");
            b.AddMarkupContent(334, "<thead><tr><th>#</th><th>Product</th><th>Code</th><th>Stock Level</th><th>Reorder At</th><th>Status</th></tr></thead>");
            b.OpenElement(335, "tbody");
            if (overview.StockAlerts.Count == 0)
            {
                // The empty row spans all six header columns.
                b.AddMarkupContent(336, "<tr><td colspan=\"6\" class=\"text-center py-4 text-muted\"><i class=\"ti ti-mood-happy me-2\"></i>All stock levels are healthy!</td></tr>");
            }
            else
            {
                for (var i = 0; i < overview.StockAlerts.Count; i++)
                {
                    var alert = overview.StockAlerts[i];
                    // Bar width is stock as a percentage of the reorder level, capped at 100. For
                    // example, 3 in stock with a reorder level of 12 gives 25%. A reorder level of
                    // zero or less skips the division and gives an empty bar.
                    var percent = alert.ReorderLevel > 0
                        ? Math.Min(100, (int)Math.Round(alert.StockQuantity / alert.ReorderLevel * 100))
                        : 0;
                    // Exactly zero stock counts as out of stock, giving a red bar and the danger
                    // badge; any other quantity gets an amber bar and Low Stock.
                    var outOfStock = alert.StockQuantity == 0;

                    b.OpenElement(337, "tr");
                    b.OpenElement(338, "td"); b.AddContent(339, i + 1); b.CloseElement();
                    b.OpenElement(340, "td"); b.OpenElement(341, "strong"); b.AddContent(342, alert.ProductName); b.CloseElement(); b.CloseElement();
                    b.OpenElement(343, "td"); b.OpenElement(344, "code"); b.AddContent(345, alert.ProductCode); b.CloseElement(); b.CloseElement();
                    b.OpenElement(346, "td");
                    b.OpenElement(347, "div"); b.AddAttribute(348, "class", "d-flex align-items-center gap-2");
                    b.OpenElement(349, "div"); b.AddAttribute(350, "class", "stock-bar-wrap");
                    b.OpenElement(351, "div"); b.AddAttribute(352, "class", "stock-bar");
                    b.AddAttribute(353, "style", "width:" + percent + "%;background:" + (outOfStock ? "#f87171" : "#fbbf24"));
                    b.CloseElement();
                    b.CloseElement();
                    // Stock quantity and reorder level are written with their default formatting,
                    // followed by the unit.
                    b.OpenElement(354, "span"); b.AddContent(355, alert.StockQuantity); b.AddContent(356, " "); b.AddContent(357, alert.Unit); b.CloseElement();
                    b.CloseElement();
                    b.CloseElement();
                    b.OpenElement(358, "td"); b.AddContent(359, alert.ReorderLevel); b.AddContent(360, " "); b.AddContent(361, alert.Unit); b.CloseElement();
                    b.OpenElement(362, "td");
                    if (outOfStock)
                    {
                        b.AddMarkupContent(363, "<span class=\"px-badge px-badge-danger\">Out of Stock</span>");
                    }
                    else
                    {
                        b.AddMarkupContent(364, "<span class=\"px-badge px-badge-warning\">Low Stock</span>");
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Closes the mirelin-dashboard root opened before the welcome banner.
            b.CloseElement();
        }
    }
}
