/*
 * Shows one supplier's account, picked by the route's ServerId, from locally stored data, and lets
 * permitted users record payments to the supplier, record purchases or charges, delete
 * transactions and export the transaction list. On start it reads settings, enabled payment
 * methods and bank accounts from the local database. It then loads the summary, bills and
 * transactions through SupplierAccountLocalService and, if the device is online, starts a server
 * pull that reloads the page without a spinner when it succeeds. Bills and transactions are each
 * kept as a loaded list plus a filtered list, and the filter inputs are read only when a filter
 * method runs. The payment modal edits a list of split models that is handed to the local service
 * on save. The markup is built by hand in BuildRenderTree with fixed sequence numbers.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Settings;
using Mirelin.Maui.Services.Sync;
using Mirelin.Maui.Services.Supplier;

namespace Mirelin.Maui.Components.Pages.Supplier;

/// <summary>
/// The int constraint means only an integer segment matches this route, and that value is bound to
/// ServerId.
/// </summary>
[Route("/supplier/account/{ServerId:int}")]
public class SupplierAccount : ComponentBase
{
    /// <summary>
    /// AuthSession drives the permission checks below. LocalDatabase is queried directly only for
    /// payment methods and bank accounts. Summary, bills, transactions and all writes go through
    /// SupplierAccountLocalService.
    /// </summary>
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private LocalDatabase LocalDatabase { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private SupplierAccountSyncService SupplierAccountSyncService { get; set; } = default!;
    [Inject] private SupplierAccountLocalService SupplierAccountLocalService { get; set; } = default!;
    /// <summary>
    /// Supplier key used in every local service call, in the server pull and in the export file
    /// name.
    /// </summary>
    [Parameter] public int ServerId { get; set; }

    /// <summary>
    /// Admins, or users holding the named permission, may manage. When this is false,
    /// OnInitializedAsync loads nothing and the page renders only the permission alert.
    /// </summary>
    private bool CanManage => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanManageSupplierAccount");
    /// <summary>
    /// Deleting needs the Admin role, and the permission alone is not enough. The Delete button in
    /// the transaction table is rendered only when this is true.
    /// </summary>
    private bool CanDelete => AuthSession.IsInRole("Admin");

    /// <summary>
    /// Starts true so that renders during OnInitializedAsync's awaits show the spinner instead of
    /// reaching the summary branch while _summary is still null.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// _error replaces the whole page body when set. _formError appears as a dismissible page alert
    /// and also under the payment method picker in the modal. _formSuccess is a dismissible page
    /// alert. An empty or whitespace value hides each one.
    /// </summary>
    private string _error = "", _formError = "", _formSuccess = "";
    /// <summary>
    /// Scope passed to GetBillsAsync. The buttons switch it between "Open", "All" and "Paid", and
    /// the page starts on "Open".
    /// </summary>
    private string _billScope = "Open";
    /// <summary>
    /// Sampled once during initialisation. A connection that appears later does not trigger a pull
    /// from this page.
    /// </summary>
    private bool _isOnline;
    /// <summary>
    /// Set while a save or delete is awaited. It makes SubmitTransaction and
    /// ConfirmDeleteTransactionAsync return early on a second click and disables their buttons.
    /// </summary>
    private bool _formBusy;
    /// <summary>
    /// Stays null until LoadAsync succeeds. The render's main branch needs it non-null, and
    /// BalanceCardClass and BalanceHint rely on that with the null-forgiving operator.
    /// </summary>
    private SupplierAccountSummary? _summary;
    /// <summary>
    /// _bills holds what the local service returned for the current scope. _filteredBills is the
    /// subset that passes the in-memory bill filters and is the only list rendered.
    /// </summary>
    private List<SupplierBillRow> _bills = new(), _filteredBills = new();
    /// <summary>
    /// _transactions may already be narrowed by date and type (see ApplyTransactionFiltersAsync).
    /// _filteredTransactions adds the reference, payment and amount filters and feeds both the
    /// table and the CSV export.
    /// </summary>
    private List<SupplierTransactionRow> _transactions = new(), _filteredTransactions = new();
    /// <summary>
    /// May be null. CurrencySymbol falls back to "$", and the money formatters receive it as it is.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;
    /// <summary>
    /// Only enabled methods are loaded, so only they appear in the picker menu and in
    /// DefaultPaymentMethodName's fallbacks. Bank accounts are loaded without a filter.
    /// </summary>
    private List<LocalPaymentMethod> _paymentMethods = new();
    private List<LocalBankAccount> _bankAccounts = new();

    /// <summary>
    /// None hides the payment modal. AddCredit and AddDebit show it and also decide which service
    /// call SubmitTransaction makes and which labels are shown.
    /// </summary>
    private PanelMode _activePanel = PanelMode.None;
    /// <summary>
    /// One entry per selected payment method, each with its own amount and, for bank transfers,
    /// account, reference and note. OpenPaymentPanel seeds one entry, RemovePaymentMethod refuses
    /// to drop the last one, and ClosePanel empties it.
    /// </summary>
    private List<SupplierAccountPaymentSplitModel> _splits = new();
    private string _formRemarks = "";
    /// <summary>
    /// LocalId of the transaction awaiting delete confirmation. A non-null value is what renders
    /// the confirm dialog.
    /// </summary>
    private int? _deleteConfirmLocalId;
    /// <summary>
    /// Value of the "revert to advance" checkbox, forwarded to DeleteTransactionAsync. It is reset
    /// to false whenever the dialog is opened or cancelled.
    /// </summary>
    private bool _deleteRevertToAdvance;
    private bool _paymentMethodMenuOpen;

    /// <summary>
    /// Bill filter inputs, written by the onchange binders. They take effect only when
    /// ApplyBillFilters runs, whether from Apply, Reset, a scope switch or a reload.
    /// </summary>
    private DateTime? _invFrom, _invTo;
    private string _invReference = "", _invBuyer = "";
    private decimal? _invMin, _invMax;
    /// <summary>
    /// An empty _txType means all types. Otherwise it holds the select's "Credit" or "Debit" value.
    /// </summary>
    private string _txType = "";
    private DateTime? _txFrom, _txTo;
    private string _txReference = "", _txPayment = "";
    private decimal? _txMin, _txMax;

    /// <summary>
    /// Maps the balance sign to a card colour. For example, a Balance of 150 gives the success
    /// classes, -40 gives the danger classes and 0 gives no extra class.
    /// </summary>
    private string BalanceCardClass => _summary!.Balance > 0 ? "bg-light-success border-success" : _summary.Balance < 0 ? "bg-light-danger border-danger" : "";
    /// <summary>
    /// Uses the same sign split as BalanceCardClass: positive is labelled "Advance paid", negative
    /// "Amount due" and zero gets no hint.
    /// </summary>
    private string BalanceHint => _summary!.Balance > 0 ? "Advance paid" : _summary.Balance < 0 ? "Amount due" : "";

    /// <summary>
    /// Order of steps: permission check, default setting, enabled payment methods and bank
    /// accounts, a connectivity sample, then the local load with spinner. The server pull is
    /// started last and not awaited, so the page shows local data without waiting for the network.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Clearing _loading here lets the render reach the permission alert, and nothing else is
        // read.
        if (!CanManage) { _loading = false; return; }
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        var db = await LocalDatabase.GetConnectionAsync();
        // Uses the connection from LocalDatabase directly. Disabled payment methods are left out
        // here, so they cannot be picked in the modal.
        _paymentMethods = await db.Table<LocalPaymentMethod>().Where(x => x.IsEnabled).ToListAsync();
        _bankAccounts = await db.Table<LocalBankAccount>().ToListAsync();
        // Only full Internet access counts as online. Any other NetworkAccess value skips the
        // server pull.
        _isOnline = Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        await LoadAsync();
        // The returned task is discarded. RefreshFromServerAsync catches its own exceptions and
        // requests its own re-render once the reload is done.
        if (_isOnline) _ = RefreshFromServerAsync();
    }

    /// <summary>
    /// Reloads the summary, the current-scope bills and the transactions, then re-runs both
    /// in-memory filters so the current filter inputs still apply to the fresh data. If any call
    /// throws, _error is set and the render shows only that message. Lists already in the fields
    /// are left as they were.
    /// </summary>
    private async Task LoadAsync(bool showLoader = true)
    {
        // The background refresh passes false, so a reload it triggers does not flash the spinner
        // over data already shown. The finally block mirrors this check.
        if (showLoader) _loading = true;
        _error = "";
        try
        {
            _summary = await SupplierAccountLocalService.GetSummaryAsync(ServerId);
            _bills = await SupplierAccountLocalService.GetBillsAsync(ServerId, _billScope);
            // Called with only ServerId, so after a reload the transaction list is no longer
            // narrowed by the date and type inputs, even though those fields keep their values.
            _transactions = await SupplierAccountLocalService.GetTransactionsAsync(ServerId);
            // Both filtered lists are rebuilt here because the render reads only the filtered
            // lists.
            ApplyBillFilters(); ApplyTransactionFilters();
        }
        catch { _error = "Unable to load this Supplier's account."; }
        finally { if (showLoader) _loading = false; }
    }

    /// <summary>
    /// Pulls this supplier's account from the server. A false result leaves the local data on
    /// screen as it is. A true result reloads from the local store without the spinner. Because
    /// this runs outside any UI event, the render is requested explicitly through InvokeAsync,
    /// which runs StateHasChanged on the component's dispatcher.
    /// </summary>
    private async Task RefreshFromServerAsync()
    {
        try
        {
            var ok = await SupplierAccountSyncService.PullAsync(ServerId);
            if (!ok) return;
            await LoadAsync(false);
            await InvokeAsync(StateHasChanged);
        }
        catch { }
    }

    /// <summary>
    /// Unlike the other filter inputs, a scope change refetches bills from the local service at
    /// once. It then re-runs the in-memory bill filters with whatever the inputs hold.
    /// </summary>
    private async Task SwitchBillScope(string s)
    {
        _billScope = s;
        _bills = await SupplierAccountLocalService.GetBillsAsync(ServerId, s);
        ApplyBillFilters();
    }

    /// <summary>
    /// Highlights the button whose scope matches _billScope. The comparison is exact and
    /// case-sensitive.
    /// </summary>
    private string ScopeClass(string s) => _billScope == s ? "btn-primary" : "btn-outline-secondary";

    /// <summary>
    /// A bill passes only if every condition holds, and a blank text filter or a null bound lets
    /// everything through. For example, with _invMin at 100 and _invMax null, a bill totalling 80
    /// is dropped and one totalling 120 is kept. Dates are compared by calendar day, inclusive at
    /// both ends.
    /// </summary>
    private void ApplyBillFilters() => _filteredBills = _bills.Where(x =>
        InDateRange(x.PurchaseDate, _invFrom, _invTo) &&
        Contains(x.ReferenceNo, _invReference) &&
        Contains(x.BuyerName, _invBuyer) &&
        (!_invMin.HasValue || x.Total >= _invMin) &&
        (!_invMax.HasValue || x.Total <= _invMax)).ToList();

    /// <summary>
    /// Clears every bill filter input, then refetches the current scope through SwitchBillScope.
    /// The now-empty filters make _filteredBills equal the whole scope result.
    /// </summary>
    private async Task ResetBillFilters()
    {
        _invFrom = _invTo = null;
        _invReference = _invBuyer = "";
        _invMin = _invMax = null;
        await SwitchBillScope(_billScope);
    }

    /// <summary>
    /// Date range and type are passed to the local service, and blank type becomes null, meaning
    /// all types. Reference, payment and amount are then applied in memory by
    /// ApplyTransactionFilters.
    /// </summary>
    private async Task ApplyTransactionFiltersAsync()
    {
        _transactions = await SupplierAccountLocalService.GetTransactionsAsync(
            ServerId,
            _txFrom,
            _txTo,
            string.IsNullOrWhiteSpace(_txType) ? null : _txType);

        ApplyTransactionFilters();
    }

    /// <summary>
    /// Date and type are not checked here. They narrow the list only when
    /// ApplyTransactionFiltersAsync fetches it. The payment filter is matched against PaymentType
    /// and BankName joined by a space. For example, "Bank Transfer" with bank "Main" becomes "Bank
    /// Transfer Main", which matches "main" or "transfer".
    /// </summary>
    private void ApplyTransactionFilters() => _filteredTransactions = _transactions.Where(x =>
        Contains(x.ReferenceNo, _txReference) &&
        Contains($"{x.PaymentType} {x.BankName}", _txPayment) &&
        (!_txMin.HasValue || x.Amount >= _txMin) &&
        (!_txMax.HasValue || x.Amount <= _txMax)).ToList();

    /// <summary>
    /// Clears all transaction filters and refetches. With no dates and null type, the local service
    /// is asked for the supplier's full list.
    /// </summary>
    private async Task ResetTransactionFiltersAsync()
    {
        _txFrom = _txTo = null;
        _txType = _txReference = _txPayment = "";
        _txMin = _txMax = null;
        await ApplyTransactionFiltersAsync();
    }

    /// <summary>
    /// Opened by the "Pay Supplier (OUT)" button, whose save goes to AddCreditAsync.
    /// </summary>
    private void ShowAddCredit()
    {
        OpenPaymentPanel(PanelMode.AddCredit);
    }

    /// <summary>
    /// Opened by the "Add Purchase (In)" button, whose save goes to AddDebitAsync.
    /// </summary>
    private void ShowAddDebit()
    {
        OpenPaymentPanel(PanelMode.AddDebit);
    }

    /// <summary>
    /// Every opening starts from a fresh state: one split using the default method, the menu
    /// closed, and remarks and form error cleared. _formSuccess is left as it is, so an earlier
    /// success alert stays on the page.
    /// </summary>
    private void OpenPaymentPanel(PanelMode p)
    {
        _activePanel = p;
        _splits = new List<SupplierAccountPaymentSplitModel> { new() { PaymentMethodName = DefaultPaymentMethodName() } };
        _paymentMethodMenuOpen = false;
        _formRemarks = _formError = "";
    }

    /// <summary>
    /// Used by Cancel, the close button, a backdrop click and a successful save. Any amounts typed
    /// into the splits are discarded.
    /// </summary>
    private void ClosePanel()
    {
        _activePanel = PanelMode.None;
        _paymentMethodMenuOpen = false;
        _splits.Clear();
    }

    /// <summary>
    /// Falls back to "$" when there is no default setting or its symbol is blank. It is used only
    /// in the modal's amount label.
    /// </summary>
    private string CurrencySymbol => string.IsNullOrWhiteSpace(_defaultSetting?.CurrencySymbol) ? "$" : _defaultSetting.CurrencySymbol;

    /// <summary>
    /// Sum of all split amounts, shown read-only when the modal is not in simple cash mode. For
    /// example, Cash 50 plus Bank Transfer 25.5 shows "75.50".
    /// </summary>
    private decimal PaymentTotal => _splits.Sum(x => x.Amount);

    /// <summary>
    /// True only for exactly one split whose method is Cash. In that case the modal shows one
    /// editable amount bound to _splits[0] and hides the split card. A single non-cash method still
    /// shows the split card.
    /// </summary>
    private bool IsSimpleCashOnly => _splits.Count == 1 && IsCash(_splits[0]);

    private void TogglePaymentMethodMenu()
    {
        _paymentMethodMenuOpen = !_paymentMethodMenuOpen;
    }

    /// <summary>
    /// Trimmed, case-insensitive name comparison, so " cash" and "Cash" count as the same method.
    /// The menu calls this twice per option, once for the highlight class and once for the check
    /// icon.
    /// </summary>
    private bool IsPaymentMethodSelected(string name)
    {
        return _splits.Any(x => string.Equals(x.PaymentMethodName?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A click on a menu option adds the method as a new split when it is missing, or removes it
    /// when present. Removing goes through RemovePaymentMethod, so the last split cannot be toggled
    /// off.
    /// </summary>
    private void TogglePaymentMethod(string name)
    {
        var selected = _splits.FirstOrDefault(x => string.Equals(x.PaymentMethodName?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (selected == null)
        {
            _splits.Add(new SupplierAccountPaymentSplitModel { PaymentMethodName = name });
            _formError = "";
        }
        else
        {
            RemovePaymentMethod(name);
        }
    }

    /// <summary>
    /// Refuses to remove the only split and shows an error instead, which matches the chip's remove
    /// button being disabled at one split. Otherwise it removes the first split whose trimmed name
    /// matches, case-insensitively, and clears the error.
    /// </summary>
    private void RemovePaymentMethod(string name)
    {
        if (_splits.Count <= 1)
        {
            _formError = "At least one payment type must be selected.";
            return;
        }
        var selected = _splits.FirstOrDefault(x => string.Equals(x.PaymentMethodName?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (selected != null) _splits.Remove(selected);
        _formError = "";
    }

    /// <summary>
    /// Fallback chain over enabled methods: a method named Cash, then the system default, then the
    /// first in the list, and finally the literal "Cash" when no enabled methods exist. The stored
    /// spelling is returned, so "cash " is returned as it is. IsCash still matches it after
    /// trimming.
    /// </summary>
    private string DefaultPaymentMethodName()
    {
        return _paymentMethods.FirstOrDefault(x => string.Equals(x.PaymentMethodName?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase))?.PaymentMethodName
               ?? _paymentMethods.FirstOrDefault(x => x.IsSystemDefault)?.PaymentMethodName
               ?? _paymentMethods.FirstOrDefault()?.PaymentMethodName
               ?? "Cash";
    }

    /// <summary>
    /// These exact-name checks, after trimming and ignoring case, decide the modal layout. Cash
    /// alone switches on simple mode. "Bank Transfer" adds the bank account, reference and note
    /// fields to its split.
    /// </summary>
    private static bool IsCash(SupplierAccountPaymentSplitModel x) => string.Equals(x.PaymentMethodName?.Trim(), "Cash", StringComparison.OrdinalIgnoreCase);
    private static bool IsBank(SupplierAccountPaymentSplitModel x) => string.Equals(x.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Saves the open panel's splits and remarks through the local service. A failed result keeps
    /// the modal open with the service's message or a fallback. Success sets the alert, closes the
    /// modal and reloads with the spinner. Amounts and bank selections are not checked in this
    /// method, so any rejection comes back in the result. The finally block clears _formBusy on
    /// every exit path.
    /// </summary>
    private async Task SubmitTransaction()
    {
        // Guards against a second click while the previous save is still being awaited.
        if (_formBusy) return;
        _formBusy = true; _formError = "";
        try
        {
            // Any panel other than AddCredit goes to AddDebitAsync. This method is reachable only
            // from the modal, which renders only for the two add modes.
            var r = _activePanel == PanelMode.AddCredit
                ? await SupplierAccountLocalService.AddCreditAsync(ServerId, _splits, _formRemarks)
                : await SupplierAccountLocalService.AddDebitAsync(ServerId, _splits, _formRemarks);

            if (!r.Success)
            {
                _formError = r.ErrorMessage ?? "Unable to save this transaction.";
                return;
            }

            // The message has to be chosen before ClosePanel runs, because ClosePanel sets
            // _activePanel to None.
            _formSuccess = _activePanel == PanelMode.AddCredit
                ? "Supplier payment recorded. It will sync automatically."
                : "Purchase/charge recorded. It will sync automatically.";
            ClosePanel();
            await LoadAsync();
        }
        finally { _formBusy = false; }
    }

    /// <summary>
    /// Stores the row's LocalId, not its server id, and unticks the revert checkbox so an earlier
    /// choice does not carry over.
    /// </summary>
    private void ShowDeleteConfirm(int id) { _deleteConfirmLocalId = id; _deleteRevertToAdvance = false; }
    private void CancelDeleteConfirm() { _deleteConfirmLocalId = null; _deleteRevertToAdvance = false; }

    /// <summary>
    /// Deletes the confirmed transaction through the local service, passing the revert flag. On
    /// failure the dialog stays open and the error shows in the page alert behind it, since the
    /// dialog has no error area. On success it closes the dialog and reloads with the spinner.
    /// </summary>
    private async Task ConfirmDeleteTransactionAsync()
    {
        // Returns when no row is pending or a save or delete is already running, which also makes
        // the .Value access below safe.
        if (_deleteConfirmLocalId == null || _formBusy) return;
        _formBusy = true;
        try
        {
            var r = await SupplierAccountLocalService.DeleteTransactionAsync(_deleteConfirmLocalId.Value, _deleteRevertToAdvance);
            if (!r.Success)
            {
                _formError = r.ErrorMessage ?? "Unable to delete this transaction.";
                return;
            }

            _formSuccess = "Transaction removed. It will sync automatically.";
            CancelDeleteConfirm();
            await LoadAsync();
        }
        finally { _formBusy = false; }
    }

    /// <summary>
    /// Exports only the currently filtered transactions, in display order. An empty list sets an
    /// error instead of writing a file. Each text field is quoted by Csv, and Amount is written
    /// with invariant culture as "0.00" so the decimal separator is always a point. The file goes
    /// to the app cache directory and is handed to the platform share sheet.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        if (_filteredTransactions.Count == 0) { _formError = "Nothing to export."; return; }
        var sb = new StringBuilder();
        sb.AppendLine("Date,Type,IN/OUT,Reference,Payment,Amount,Notes");
        foreach (var x in _filteredTransactions)
            sb.AppendLine(string.Join(',', Csv(x.TransactionDate.ToString("dd/MM/yyyy")), Csv(x.ReferenceNo), Csv(x.TransactionType == "Credit" ? "OUT" : "IN"), Csv(x.ReferenceNo), Csv(x.PaymentType + (string.IsNullOrWhiteSpace(x.BankName) ? "" : " - " + x.BankName)), x.Amount.ToString("0.00", CultureInfo.InvariantCulture), Csv(CleanRemarks(x.Remarks))));
        // The name depends only on ServerId, so each export for the same supplier overwrites the
        // previous file.
        var path = Path.Combine(FileSystem.CacheDirectory, $"Supplier_{ServerId}_transactions.csv");
        // Encoding.UTF8 carries a byte-order mark, so the file starts with one.
        await File.WriteAllTextAsync(path, sb.ToString(), Encoding.UTF8);
        await Share.Default.RequestAsync(new ShareFileRequest("Export Supplier Transactions", new ShareFile(path)));
    }

    /// <summary>
    /// Full formatting with the current default setting. In the summary cards it fills the title
    /// tooltip, while the card body shows the compact form.
    /// </summary>
    private string FormatMoney(decimal v) => DefaultSettingLocalService.FormatMoney(v, _defaultSetting);
    private string FormatCompactMoney(decimal v) => DefaultSettingLocalService.FormatCompactMoney(v, _defaultSetting);
    /// <summary>
    /// Exact, case-sensitive match on the raw Status: "Paid" is green and "Partial" is yellow. Any
    /// other value, including other casings, gets the red badge.
    /// </summary>
    private static string StatusBadgeClass(string s) => s == "Paid" ? "bg-success-subtle text-success" : s == "Partial" ? "bg-warning-subtle text-warning" : "bg-danger-subtle text-danger";
    private static string TextOrDash(string? s) => string.IsNullOrWhiteSpace(s) ? "-" : s;
    /// <summary>
    /// A blank filter matches everything. A null value is treated as empty and so fails any
    /// non-blank filter. Matching is a case-insensitive substring check, so "inv" matches
    /// "INV-0042".
    /// </summary>
    private static bool Contains(string? v, string f) => string.IsNullOrWhiteSpace(f) || (v ?? "").Contains(f, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares calendar days only, and both bounds are inclusive and optional. A bill at 15:30 on
    /// the To day still passes.
    /// </summary>
    private static bool InDateRange(DateTime v, DateTime? f, DateTime? t) => (!f.HasValue || v.Date >= f.Value.Date) && (!t.HasValue || v.Date <= t.Value.Date);
    /// <summary>
    /// Splits on " | ", drops segments starting with ALLOC: or SPLITS: in any case, and joins the
    /// rest with " | ". For example, "Voucher 12 | alloc:x | Late" becomes "Voucher 12 | Late", and
    /// null becomes an empty string.
    /// </summary>
    private static string CleanRemarks(string? r) => string.Join(" | ", (r ?? "").Split(" | ", StringSplitOptions.RemoveEmptyEntries).Where(x => !x.StartsWith("ALLOC:", StringComparison.OrdinalIgnoreCase) && !x.StartsWith("SPLITS:", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so He said "hi" becomes "He
    /// said ""hi""", and null becomes "". Commas and line breaks stay inside the quoted field.
    /// </summary>
    private static string Csv(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Hand-built render tree. Each sequence number belongs to one source position, and the
    /// renderer diffs by these numbers. Loop bodies reuse the same numbers on each iteration, as
    /// the framework expects, so renumbering or reordering calls changes how updates are matched.
    /// The outer div always renders and holds exactly one of: the permission alert, the spinner,
    /// the error, or the full page when _summary is set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Supplier Account")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n");
        // Styles are scoped under .account-page and .account-modal. The modal overlay is fixed
        // over the whole viewport at z-index 2000, and the payment method menu uses 2010 so it
        // opens above the modal.
        builder.AddMarkupContent(4, "<style>\r\n    .account-page .bg-light-success{background-color:rgba(25,135,84,.08)!important}.account-page .bg-light-danger{background-color:rgba(220,53,69,.08)!important}\r\n    .account-page .stat-card{border:1px solid var(--bs-border-color);border-radius:.75rem;padding:1rem;height:100%;background:#fff}.account-page .stat-title{font-size:.75rem;text-transform:uppercase;letter-spacing:.06em;color:#6c757d}.account-page .stat-value{font-weight:700;font-size:1.15rem}\r\n    .account-page .split-row{background:#fff;border-color:#e3e8ef!important}.account-page .filter-actions{white-space:nowrap}\r\n    .account-modal{position:fixed!important;inset:0!important;width:100vw!important;height:100vh!important;z-index:2000!important;padding:1.75rem 1rem;background:rgba(15,23,42,.52)!important;-webkit-backdrop-filter:blur(3px);backdrop-filter:blur(3px);overflow-x:hidden;overflow-y:auto}.account-modal .modal-dialog{width:100%;margin:0 auto!important}.account-modal .modal-content{border:0;border-radius:.85rem;box-shadow:0 20px 55px rgba(15,23,42,.28)}.account-modal .modal-header,.account-modal .modal-footer{border:0}\r\n    .payment-method-field{position:relative}.payment-method-picker{min-height:38px;border:1px solid #adb5bd;border-radius:.375rem;background:#fff;padding:4px 36px 4px 6px;display:flex;align-items:center;position:relative;cursor:pointer}.payment-method-picker:focus,.payment-method-picker.is-open{border-color:#86b7fe;box-shadow:0 0 0 .25rem rgba(13,110,253,.25);outline:0}.payment-method-values{display:flex;flex-wrap:wrap;gap:5px;min-width:0}.payment-method-chip{display:inline-flex;align-items:center;gap:3px;background:#c8c8c8;border:1px solid #b8bec5;border-radius:3px;color:#fff;font-size:.86rem;padding:2px 5px}.payment-method-chip button{border:0;background:transparent;color:#6c757d;padding:0 2px;line-height:1;font-weight:700}.payment-method-chip button:disabled{opacity:.45;cursor:not-allowed}.payment-method-chevron{position:absolute;right:11px;top:50%;transform:translateY(-50%);color:#495057}.payment-method-menu{position:absolute;left:0;right:0;top:calc(100% + 5px);z-index:2010;background:#fff;border:1px solid #dbe2ea;border-radius:.45rem;box-shadow:0 10px 28px rgba(15,23,42,.16);padding:5px;max-height:220px;overflow-y:auto}.payment-method-option{width:100%;border:0;background:#fff;padding:8px 10px;border-radius:.35rem;display:flex;align-items:center;justify-content:space-between;text-align:left;color:#334155}.payment-method-option:hover,.payment-method-option.selected{background:#f1f5f9}.payment-split-card{border-color:#bcd7ff!important;background:#fbfdff}.field-error-msg{font-size:.8rem;color:#dc3545;margin-top:.35rem}\r\n    @media(max-width:576px){.account-modal{padding:.75rem}.account-page .table{font-size:.8rem}}\r\n</style>\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "account-page");
        // Permission is checked before loading so that users without permission never see the
        // spinner or any data.
        if (!CanManage)
        {
            builder.AddMarkupContent(7, "<div class=\"alert alert-danger\">You do not have permission to manage Supplier Accounts.</div>");
        }
        else if (_loading)
        {
            builder.AddMarkupContent(8, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\"></div></div>");
        }
        else if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-danger");
            builder.AddContent(11, _error);
            builder.CloseElement();
        }
        else if (_summary != null)
        {
            // Header
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-3");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "card-body px-4 py-3");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.OpenElement(18, "div");
            builder.AddMarkupContent(19, "<h4 class=\"fw-semibold mb-1\">Supplier Account</h4>");
            builder.OpenElement(20, "nav");
            builder.OpenElement(21, "ol");
            builder.AddAttribute(22, "class", "breadcrumb mb-1");
            builder.AddMarkupContent(23, "<li class=\"breadcrumb-item\"><a class=\"text-muted text-decoration-none\" href=\"/suppliers\">Suppliers</a></li>");
            builder.OpenElement(24, "li");
            builder.AddAttribute(25, "class", "breadcrumb-item active");
            // AddContent renders the name as encoded text, so markup characters in supplier data
            // show literally.
            builder.AddContent(26, _summary.SupplierName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "small text-muted");
            builder.AddContent(29, "Supplier: ");
            builder.AddContent(30, _summary.SupplierName);
            builder.AddMarkupContent(31, " • Email: ");
            builder.AddContent(32, TextOrDash(_summary.SupplierEmail));
            builder.AddMarkupContent(33, " • Phone: ");
            builder.AddContent(34, TextOrDash(_summary.SupplierPhone));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n        ");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "d-flex gap-2 flex-wrap");
            builder.OpenElement(38, "button");
            builder.AddAttribute(39, "class", "btn btn-success");
            // Both buttons only open the modal. Nothing is saved until the modal's save button is
            // pressed.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddCredit));
            builder.AddMarkupContent(41, "<i class=\"ti ti-cash me-1\"></i> Pay Supplier (OUT)");
            builder.CloseElement();
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn btn-warning");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddDebit));
            builder.AddMarkupContent(45, "<i class=\"ti ti-arrow-back-up me-1\"></i> Add Purchase (In)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Alerts
            if (!string.IsNullOrWhiteSpace(_formError))
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "alert alert-danger alert-dismissible");
                builder.AddContent(48, _formError);
                builder.OpenElement(49, "button");
                builder.AddAttribute(50, "class", "btn-close");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _formError = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(_formSuccess))
            {
                builder.OpenElement(52, "div");
                builder.AddAttribute(53, "class", "alert alert-success alert-dismissible");
                builder.AddContent(54, _formSuccess);
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "class", "btn-close");
                builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _formSuccess = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Summary cards
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "row g-3 mb-3");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "col-12 col-sm-6 col-xl-2");
            builder.OpenElement(62, "div");
            // Colour comes from the balance sign through BalanceCardClass. The value shows the
            // compact amount, with the full amount in the tooltip.
            builder.AddAttribute(63, "class", "stat-card " + BalanceCardClass);
            builder.AddMarkupContent(64, "<div class=\"stat-title\">Balance</div>");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "stat-value");
            builder.AddAttribute(67, "title", FormatMoney(_summary.Balance));
            builder.AddContent(68, FormatCompactMoney(_summary.Balance));
            builder.CloseElement();
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "small text-muted");
            builder.AddContent(71, BalanceHint);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n        ");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-6 col-xl-2");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "stat-card");
            builder.AddMarkupContent(77, "<div class=\"stat-title\">Total OUT</div>");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "stat-value");
            builder.AddAttribute(80, "title", FormatMoney(_summary.TotalPaid));
            builder.AddContent(81, FormatCompactMoney(_summary.TotalPaid));
            builder.CloseElement();
            builder.AddMarkupContent(82, "<div class=\"small text-muted\">Payments to supplier</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n        ");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "col-6 col-xl-2");
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "stat-card");
            builder.AddMarkupContent(88, "<div class=\"stat-title\">Total IN</div>");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "stat-value");
            builder.AddAttribute(91, "title", FormatMoney(_summary.TotalDebits));
            builder.AddContent(92, FormatCompactMoney(_summary.TotalDebits));
            builder.CloseElement();
            builder.AddMarkupContent(93, "<div class=\"small text-muted\">Bills/charges</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(94, "\r\n        ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "col-6 col-xl-2");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "stat-card");
            builder.AddMarkupContent(99, "<div class=\"stat-title\">Open Total</div>");
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "stat-value");
            builder.AddAttribute(102, "title", FormatMoney(_summary.OpenTotal));
            builder.AddContent(103, FormatCompactMoney(_summary.OpenTotal));
            builder.CloseElement();
            builder.AddMarkupContent(104, "<div class=\"small text-muted\">Unpaid amount</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n        ");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "col-6 col-xl-2");
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "stat-card");
            builder.AddMarkupContent(110, "<div class=\"stat-title\">Open Bills</div>");
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "stat-value");
            // Open bill count comes straight from the summary, so it does not change with the bill
            // filters or the scope.
            builder.AddContent(113, _summary.OpenCount);
            builder.CloseElement();
            builder.AddMarkupContent(114, "<div class=\"small text-muted\">Count</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Bills
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "card mt-4 border border-secondary rounded");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "card-body");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2 mb-2");
            builder.AddMarkupContent(121, "<h5 class=\"mb-0\">Bills</h5>");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "small text-muted");
            builder.AddContent(124, "Open total: ");
            // Figures come from the summary and ignore the filters, so they can differ from the
            // rows shown below.
            builder.AddContent(125, FormatMoney(_summary.OpenTotal));
            builder.AddMarkupContent(126, " • Open bills: ");
            builder.AddContent(127, _summary.OpenCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n        ");
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "row g-2 align-items-end mb-3");
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "col-6 col-md-2");
            builder.AddMarkupContent(133, "<label class=\"form-label small mb-1\">From</label>");
            builder.OpenElement(134, "input");
            builder.AddAttribute(135, "type", "date");
            builder.AddAttribute(136, "class", "form-control form-control-sm");
            // Date inputs expect yyyy-MM-dd, so the value is formatted and parsed with that
            // pattern in invariant culture. SetUpdatesAttributeName marks value as changed by the
            // element itself, which keeps the input and the field in sync. Changing the date alone
            // does not filter.
            builder.AddAttribute(137, "value", BindConverter.FormatValue(_invFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(138, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invFrom = __value, _invFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "col-6 col-md-2");
            builder.AddMarkupContent(141, "<label class=\"form-label small mb-1\">To</label>");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "type", "date");
            builder.AddAttribute(144, "class", "form-control form-control-sm");
            builder.AddAttribute(145, "value", BindConverter.FormatValue(_invTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invTo = __value, _invTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\r\n            ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "col-6 col-md-3");
            builder.AddMarkupContent(150, "<label class=\"form-label small mb-1\">Reference</label>");
            builder.OpenElement(151, "input");
            builder.AddAttribute(152, "class", "form-control form-control-sm");
            builder.AddAttribute(153, "placeholder", "Contains…");
            builder.AddAttribute(154, "value", BindConverter.FormatValue(_invReference));
            builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invReference = __value, _invReference));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "col-6 col-md-3");
            builder.AddMarkupContent(158, "<label class=\"form-label small mb-1\">Buyer</label>");
            builder.OpenElement(159, "input");
            builder.AddAttribute(160, "class", "form-control form-control-sm");
            builder.AddAttribute(161, "placeholder", "Contains…");
            builder.AddAttribute(162, "value", BindConverter.FormatValue(_invBuyer));
            builder.AddAttribute(163, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invBuyer = __value, _invBuyer));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n            ");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "col-6 col-md-1");
            builder.AddMarkupContent(167, "<label class=\"form-label small mb-1\">Min</label>");
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "data-money", "true");
            builder.AddAttribute(170, "type", "number");
            builder.AddAttribute(171, "step", ".01");
            builder.AddAttribute(172, "class", "form-control form-control-sm");
            // Invariant culture keeps "." as the decimal point whatever the device culture.
            // Clearing the input leaves the nullable bound null, which disables that bound.
            builder.AddAttribute(173, "value", BindConverter.FormatValue(_invMin, CultureInfo.InvariantCulture));
            builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invMin = __value, _invMin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "col-6 col-md-1");
            builder.AddMarkupContent(177, "<label class=\"form-label small mb-1\">Max</label>");
            builder.OpenElement(178, "input");
            builder.AddAttribute(179, "data-money", "true");
            builder.AddAttribute(180, "type", "number");
            builder.AddAttribute(181, "step", ".01");
            builder.AddAttribute(182, "class", "form-control form-control-sm");
            builder.AddAttribute(183, "value", BindConverter.FormatValue(_invMax, CultureInfo.InvariantCulture));
            builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, __value => _invMax = __value, _invMax, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(185, "\r\n            ");
            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "col-12 col-md-auto ms-auto filter-actions");
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "btn-group btn-group-sm");
            builder.OpenElement(190, "button");
            builder.AddAttribute(191, "class", "btn " + ScopeClass("Open"));
            // Scope buttons refetch immediately through SwitchBillScope, unlike the text, date and
            // amount inputs, which wait for Apply.
            builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchBillScope("Open")));
            builder.AddContent(193, "Open");
            builder.CloseElement();
            builder.OpenElement(194, "button");
            builder.AddAttribute(195, "class", "btn " + ScopeClass("All"));
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchBillScope("All")));
            builder.AddContent(197, "All");
            builder.CloseElement();
            builder.OpenElement(198, "button");
            builder.AddAttribute(199, "class", "btn " + ScopeClass("Paid"));
            builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchBillScope("Paid")));
            builder.AddContent(201, "Paid");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(202, "button");
            builder.AddAttribute(203, "class", "btn btn-sm btn-primary ms-2");
            // Apply only re-filters the loaded _bills in memory and does not fetch again.
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyBillFilters));
            builder.AddContent(205, "Apply");
            builder.CloseElement();
            builder.OpenElement(206, "button");
            builder.AddAttribute(207, "class", "btn btn-sm btn-light");
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetBillFilters));
            builder.AddContent(209, "Reset");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(210, "\r\n        ");
            builder.OpenElement(211, "div");
            builder.AddAttribute(212, "class", "table-responsive");
            builder.OpenElement(213, "table");
            builder.AddAttribute(214, "class", "table border table-striped table-bordered text-nowrap dataTable");
            builder.AddMarkupContent(215, "<thead><tr><th>Bill</th><th>Date</th><th>Buyer</th><th class=\"text-end\">Total</th><th class=\"text-end\">Paid</th><th class=\"text-end\">Balance</th><th>Status</th></tr></thead>");
            builder.OpenElement(216, "tbody");
            if (_filteredBills.Count == 0)
            {
                // Seven columns, matching the seven header cells.
                builder.AddMarkupContent(217, "<tr><td colspan=\"7\" class=\"text-center text-muted py-3\">No results.</td></tr>");
            }
            else
            {
                foreach (var bill in _filteredBills)
                {
                    builder.OpenElement(218, "tr");
                    builder.OpenElement(219, "td");
                    builder.AddContent(220, bill.ReferenceNo);
                    builder.CloseElement();
                    builder.OpenElement(221, "td");
                    builder.AddContent(222, bill.PurchaseDate.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                    builder.OpenElement(223, "td");
                    builder.AddContent(224, bill.BuyerName);
                    builder.CloseElement();
                    builder.OpenElement(225, "td");
                    builder.AddAttribute(226, "class", "text-end");
                    builder.AddContent(227, FormatMoney(bill.Total));
                    builder.CloseElement();
                    builder.OpenElement(228, "td");
                    builder.AddAttribute(229, "class", "text-end");
                    builder.AddContent(230, FormatMoney(bill.Paid));
                    builder.CloseElement();
                    builder.OpenElement(231, "td");
                    builder.AddAttribute(232, "class", "text-end fw-semibold");
                    builder.AddContent(233, FormatMoney(bill.Balance));
                    builder.CloseElement();
                    builder.OpenElement(234, "td");
                    builder.OpenElement(235, "span");
                    builder.AddAttribute(236, "class", "badge " + StatusBadgeClass(bill.Status));
                    // The label is shown upper-cased, but the badge class is worked out from the
                    // original Status value.
                    builder.AddContent(237, bill.Status.ToUpperInvariant());
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Transactions
            builder.OpenElement(238, "div");
            builder.AddAttribute(239, "class", "card mt-4 border border-secondary rounded");
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "card-body");
            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2 mb-2");
            builder.AddMarkupContent(244, "<h5 class=\"mb-0\">All Transactions</h5>");
            builder.OpenElement(245, "button");
            builder.AddAttribute(246, "class", "btn btn-outline-success btn-sm");
            // Exports whatever passes the transaction filters at the moment of the click.
            builder.AddAttribute(247, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsvAsync));
            builder.AddContent(248, "Export CSV");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(249, "\r\n        ");
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "row g-2 align-items-end mb-3");
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "col-6 col-md-2");
            builder.AddMarkupContent(254, "<label class=\"form-label small mb-1\">From</label>");
            builder.OpenElement(255, "input");
            builder.AddAttribute(256, "type", "date");
            builder.AddAttribute(257, "class", "form-control form-control-sm");
            builder.AddAttribute(258, "value", BindConverter.FormatValue(_txFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(259, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txFrom = __value, _txFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(260, "div");
            builder.AddAttribute(261, "class", "col-6 col-md-2");
            builder.AddMarkupContent(262, "<label class=\"form-label small mb-1\">To</label>");
            builder.OpenElement(263, "input");
            builder.AddAttribute(264, "type", "date");
            builder.AddAttribute(265, "class", "form-control form-control-sm");
            builder.AddAttribute(266, "value", BindConverter.FormatValue(_txTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(267, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txTo = __value, _txTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(268, "\r\n            ");
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "col-6 col-md-2");
            builder.AddMarkupContent(271, "<label class=\"form-label small mb-1\">Type</label>");
            builder.OpenElement(272, "select");
            builder.AddAttribute(273, "class", "form-select form-select-sm");
            builder.AddAttribute(274, "value", BindConverter.FormatValue(_txType));
            builder.AddAttribute(275, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txType = __value, _txType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(276, "option");
            // The valueless attribute gives this option an empty value. That sets _txType to "",
            // which ApplyTransactionFiltersAsync turns into null, meaning all types.
            builder.AddAttribute(277, "value");
            builder.AddContent(278, "All");
            builder.CloseElement();
            builder.OpenElement(279, "option");
            // "Credit" is labelled OUT and "Debit" IN, the same mapping the table and the CSV use.
            builder.AddAttribute(280, "value", "Credit");
            builder.AddContent(281, "OUT");
            builder.CloseElement();
            builder.OpenElement(282, "option");
            builder.AddAttribute(283, "value", "Debit");
            builder.AddContent(284, "IN");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(285, "\r\n            ");
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "col-6 col-md-2");
            builder.AddMarkupContent(288, "<label class=\"form-label small mb-1\">Reference</label>");
            builder.OpenElement(289, "input");
            builder.AddAttribute(290, "class", "form-control form-control-sm");
            builder.AddAttribute(291, "placeholder", "Contains…");
            builder.AddAttribute(292, "value", BindConverter.FormatValue(_txReference));
            builder.AddAttribute(293, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txReference = __value, _txReference));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(294, "div");
            builder.AddAttribute(295, "class", "col-6 col-md-2");
            builder.AddMarkupContent(296, "<label class=\"form-label small mb-1\">Payment</label>");
            builder.OpenElement(297, "input");
            builder.AddAttribute(298, "class", "form-control form-control-sm");
            builder.AddAttribute(299, "placeholder", "Cash, Bank…");
            builder.AddAttribute(300, "value", BindConverter.FormatValue(_txPayment));
            builder.AddAttribute(301, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txPayment = __value, _txPayment));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(302, "\r\n            ");
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "col-3 col-md-1");
            builder.AddMarkupContent(305, "<label class=\"form-label small mb-1\">Min</label>");
            builder.OpenElement(306, "input");
            builder.AddAttribute(307, "data-money", "true");
            builder.AddAttribute(308, "type", "number");
            builder.AddAttribute(309, "step", ".01");
            builder.AddAttribute(310, "class", "form-control form-control-sm");
            builder.AddAttribute(311, "value", BindConverter.FormatValue(_txMin, CultureInfo.InvariantCulture));
            builder.AddAttribute(312, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txMin = __value, _txMin, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "col-3 col-md-1");
            builder.AddMarkupContent(315, "<label class=\"form-label small mb-1\">Max</label>");
            builder.OpenElement(316, "input");
            builder.AddAttribute(317, "data-money", "true");
            builder.AddAttribute(318, "type", "number");
            builder.AddAttribute(319, "step", ".01");
            builder.AddAttribute(320, "class", "form-control form-control-sm");
            builder.AddAttribute(321, "value", BindConverter.FormatValue(_txMax, CultureInfo.InvariantCulture));
            builder.AddAttribute(322, "onchange", EventCallback.Factory.CreateBinder(this, __value => _txMax = __value, _txMax, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(323, "\r\n            ");
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "col-12 col-md-auto ms-auto");
            builder.OpenElement(326, "button");
            builder.AddAttribute(327, "class", "btn btn-sm btn-primary");
            // Apply here refetches from the local service with the date and type filters, then
            // applies the in-memory filters.
            builder.AddAttribute(328, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyTransactionFiltersAsync));
            builder.AddContent(329, "Apply");
            builder.CloseElement();
            builder.OpenElement(330, "button");
            builder.AddAttribute(331, "class", "btn btn-sm btn-light");
            builder.AddAttribute(332, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetTransactionFiltersAsync));
            builder.AddContent(333, "Reset");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(334, "\r\n        ");
            builder.OpenElement(335, "div");
            builder.AddAttribute(336, "class", "table-responsive");
            builder.OpenElement(337, "table");
            builder.AddAttribute(338, "class", "table border table-striped table-bordered text-nowrap dataTable");
            builder.AddMarkupContent(339, "<thead><tr><th>Date</th><th>Type</th><th>IN/OUT</th><th>Reference</th><th>Payment</th><th class=\"text-end\">Amount</th><th>Performed By</th><th>Notes</th><th style=\"width:60px\"></th></tr></thead>");
            builder.OpenElement(340, "tbody");
            if (_filteredTransactions.Count == 0)
            {
                // Nine columns, matching the nine header cells, including the unlabelled actions
                // column.
                builder.AddMarkupContent(341, "<tr><td colspan=\"9\" class=\"text-center text-muted py-3\">No transactions found.</td></tr>");
            }
            else
            {
                foreach (var x in _filteredTransactions)
                {
                    builder.OpenElement(342, "tr");
                    // Rows marked for deletion are struck through, and the delete condition
                    // further down hides their button.
                    builder.AddAttribute(343, "class", x.IsPendingDelete ? "text-decoration-line-through text-muted" : "");
                    builder.OpenElement(344, "td");
                    builder.AddContent(345, x.TransactionDate.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                    builder.OpenElement(346, "td");
                    builder.AddContent(347, TextOrDash(x.ReferenceNo));
                    builder.CloseElement();
                    builder.OpenElement(348, "td");
                    // Only "Credit" shows as OUT. Every other type string shows as IN.
                    builder.AddContent(349, x.TransactionType == "Credit" ? "OUT" : "IN");
                    builder.CloseElement();
                    builder.OpenElement(350, "td");
                    builder.AddContent(351, x.ReferenceNo);
                    builder.CloseElement();
                    builder.OpenElement(352, "td");
                    builder.AddContent(353, x.PaymentType);
                    if (!string.IsNullOrWhiteSpace(x.BankName))
                    {
                        builder.OpenElement(354, "span");
                        builder.AddMarkupContent(355, " — ");
                        builder.AddContent(356, x.BankName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.OpenElement(357, "td");
                    builder.AddAttribute(358, "class", "text-end");
                    builder.AddContent(359, FormatMoney(x.Amount));
                    builder.CloseElement();
                    builder.OpenElement(360, "td");
                    builder.AddContent(361, TextOrDash(x.AddedByName));
                    builder.CloseElement();
                    builder.OpenElement(362, "td");
                    builder.AddContent(363, CleanRemarks(x.Remarks));
                    builder.CloseElement();
                    builder.OpenElement(364, "td");
                    builder.AddAttribute(365, "class", "text-end");
                    if (x.IsPendingSync)
                    {
                        builder.AddMarkupContent(366, "<span class=\"badge bg-warning-subtle text-warning\"></span>");
                    }
                    // Delete is shown only to admins and only for rows not already marked for
                    // deletion.
                    if (CanDelete && !x.IsPendingDelete)
                    {
                        builder.OpenElement(367, "button");
                        builder.AddAttribute(368, "class", "btn btn-sm btn-outline-danger");
                        // The foreach variable is new on each iteration, so each button's lambda
                        // passes its own row's LocalId.
                        builder.AddAttribute(369, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDeleteConfirm(x.LocalId)));
                        builder.AddContent(370, "Delete");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Payment modal
            if (_activePanel == PanelMode.AddCredit || _activePanel == PanelMode.AddDebit)
            {
                builder.OpenElement(371, "div");
                builder.AddAttribute(372, "class", "modal fade show d-block account-modal");
                builder.AddAttribute(373, "tabindex", "-1");
                builder.AddAttribute(374, "role", "dialog");
                builder.AddAttribute(375, "aria-modal", "true");
                // A click on the backdrop closes the modal and discards the splits. The dialog
                // below stops click propagation so clicks inside it do not reach this handler.
                builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                builder.OpenElement(377, "div");
                builder.AddAttribute(378, "class", "modal-dialog modal-lg");
                builder.AddEventStopPropagationAttribute(379, "onclick", true);
                builder.OpenElement(380, "div");
                builder.AddAttribute(381, "class", "modal-content");
                builder.OpenElement(382, "div");
                builder.AddAttribute(383, "class", "modal-header");
                builder.OpenElement(384, "h5");
                builder.AddAttribute(385, "class", "modal-title");
                builder.AddContent(386, _activePanel == PanelMode.AddCredit ? "Pay Supplier (OUT)" : "Add Purchase (In)");
                builder.CloseElement();
                builder.OpenElement(387, "button");
                builder.AddAttribute(388, "type", "button");
                builder.AddAttribute(389, "class", "btn-close");
                builder.AddAttribute(390, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(391, "\r\n                ");
                builder.OpenElement(392, "div");
                builder.AddAttribute(393, "class", "modal-body");
                builder.OpenElement(394, "div");
                builder.AddAttribute(395, "class", "mb-3");
                builder.OpenElement(396, "label");
                builder.AddAttribute(397, "class", "form-label");
                builder.AddContent(398, "Amount (");
                builder.AddContent(399, CurrencySymbol);
                builder.AddContent(400, ")");
                builder.CloseElement();
                // In simple cash mode the one amount input writes straight to _splits[0].Amount.
                // It binds on input, so the field updates on every keystroke.
                if (IsSimpleCashOnly)
                {
                    builder.OpenElement(401, "input");
                    builder.AddAttribute(402, "data-money", "true");
                    builder.AddAttribute(403, "type", "number");
                    builder.AddAttribute(404, "min", ".01");
                    builder.AddAttribute(405, "step", ".01");
                    builder.AddAttribute(406, "class", "form-control");
                    builder.AddAttribute(407, "value", BindConverter.FormatValue(_splits[0].Amount, CultureInfo.InvariantCulture));
                    builder.AddAttribute(408, "oninput", EventCallback.Factory.CreateBinder(this, __value => _splits[0].Amount = __value, _splits[0].Amount, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(409, "input");
                    builder.AddAttribute(410, "data-money", "true");
                    builder.AddAttribute(411, "type", "number");
                    builder.AddAttribute(412, "class", "form-control");
                    // Read-only sum of the split amounts. It is refreshed on each render from the
                    // per-split inputs, which also bind on input.
                    builder.AddAttribute(413, "value", PaymentTotal.ToString("0.00", CultureInfo.InvariantCulture));
                    builder.AddAttribute(414, "readonly");
                    builder.CloseElement();
                }
                // The hint text appears only when recording a payment to the supplier.
                if (_activePanel == PanelMode.AddCredit)
                {
                    builder.AddMarkupContent(415, "<div class=\"form-text\">Oldest bills are cleared first (FIFO). Extra is stored as Advance.</div>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(416, "\r\n\r\n                    ");
                builder.OpenElement(417, "div");
                builder.AddAttribute(418, "class", "mb-3 payment-method-field");
                builder.AddMarkupContent(419, "<label class=\"form-label\">Payment Method</label>\r\n                        ");
                builder.OpenElement(420, "div");
                builder.AddAttribute(421, "class", "payment-method-picker " + (_paymentMethodMenuOpen ? "is-open" : ""));
                builder.AddAttribute(422, "role", "button");
                builder.AddAttribute(423, "tabindex", "0");
                // A click anywhere on the picker opens or closes the menu. The chips' remove
                // buttons stop propagation so removing a method does not also toggle the menu.
                builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePaymentMethodMenu));
                builder.OpenElement(425, "div");
                builder.AddAttribute(426, "class", "payment-method-values");
                foreach (var split in _splits)
                {
                    builder.OpenElement(427, "span");
                    builder.AddAttribute(428, "class", "payment-method-chip");
                    builder.OpenElement(429, "span");
                    builder.AddContent(430, split.PaymentMethodName);
                    builder.CloseElement();
                    builder.OpenElement(431, "button");
                    builder.AddAttribute(432, "type", "button");
                    // Disabled while only one split remains, which matches the guard in
                    // RemovePaymentMethod.
                    builder.AddAttribute(433, "disabled", _splits.Count <= 1);
                    builder.AddAttribute(434, "title", "Remove");
                    builder.AddAttribute(435, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePaymentMethod(split.PaymentMethodName)));
                    builder.AddEventStopPropagationAttribute(436, "onclick", true);
                    builder.AddMarkupContent(437, "×");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(438, "\r\n                            <i class=\"ti ti-chevron-down payment-method-chevron\"></i>");
                builder.CloseElement();
                // The menu lists every enabled method and marks those already in _splits. It stays
                // open after a selection because TogglePaymentMethod does not close it.
                if (_paymentMethodMenuOpen)
                {
                    builder.OpenElement(439, "div");
                    builder.AddAttribute(440, "class", "payment-method-menu");
                    foreach (var method in _paymentMethods)
                    {
                        builder.OpenElement(441, "button");
                        builder.AddAttribute(442, "type", "button");
                        builder.AddAttribute(443, "class", "payment-method-option " + (IsPaymentMethodSelected(method.PaymentMethodName) ? "selected" : ""));
                        builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePaymentMethod(method.PaymentMethodName)));
                        builder.OpenElement(445, "span");
                        builder.AddContent(446, method.PaymentMethodName);
                        builder.CloseElement();
                        if (IsPaymentMethodSelected(method.PaymentMethodName))
                        {
                            builder.AddMarkupContent(447, "<i class=\"ti ti-check text-primary\"></i>");
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // The same _formError that shows as the page alert also appears here, so picker
                // and save errors are visible inside the modal.
                if (!string.IsNullOrWhiteSpace(_formError))
                {
                    builder.OpenElement(448, "div");
                    builder.AddAttribute(449, "class", "field-error-msg");
                    builder.AddContent(450, _formError);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // Shown whenever there is more than one split or the single split is not Cash.
                // Each split gets its own amount input, and bank transfers get extra fields.
                if (!IsSimpleCashOnly)
                {
                    builder.OpenElement(451, "div");
                    builder.AddAttribute(452, "class", "card payment-split-card mb-3");
                    builder.OpenElement(453, "div");
                    builder.AddAttribute(454, "class", "card-body py-3");
                    builder.AddMarkupContent(455, "<h6 class=\"mb-3 text-primary\"><i class=\"ti ti-arrows-split me-1\"></i>Payment Split Details</h6>");
                    foreach (var split in _splits)
                    {
                        builder.OpenElement(456, "div");
                        builder.AddAttribute(457, "class", "split-row border rounded p-3 mb-2");
                        builder.OpenElement(458, "div");
                        builder.AddAttribute(459, "class", "row g-2");
                        builder.OpenElement(460, "div");
                        // A bank split's amount takes half the row so the bank account select can
                        // sit beside it. Other splits take the full width.
                        builder.AddAttribute(461, "class", "col-12 " + (IsBank(split) ? "col-sm-6" : ""));
                        builder.OpenElement(462, "label");
                        builder.AddAttribute(463, "class", "form-label mb-1 small fw-semibold");
                        builder.AddContent(464, split.PaymentMethodName);
                        builder.AddContent(465, " Amount");
                        builder.CloseElement();
                        builder.OpenElement(466, "input");
                        builder.AddAttribute(467, "data-money", "true");
                        builder.AddAttribute(468, "type", "number");
                        builder.AddAttribute(469, "min", "0");
                        builder.AddAttribute(470, "step", ".01");
                        builder.AddAttribute(471, "class", "form-control");
                        builder.AddAttribute(472, "placeholder", "0.00");
                        builder.AddAttribute(473, "value", BindConverter.FormatValue(split.Amount, CultureInfo.InvariantCulture));
                        // Binds on input to this split's Amount. The lambda captures the loop's
                        // split, so each input writes to its own entry.
                        builder.AddAttribute(474, "oninput", EventCallback.Factory.CreateBinder(this, __value => split.Amount = __value, split.Amount, CultureInfo.InvariantCulture));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        if (IsBank(split))
                        {
                            builder.OpenElement(475, "div");
                            builder.AddAttribute(476, "class", "col-12 col-sm-6");
                            builder.AddMarkupContent(477, "<label class=\"form-label mb-1 small\">Bank Account</label>");
                            builder.OpenElement(478, "select");
                            builder.AddAttribute(479, "class", "form-select");
                            // Option values are each bank account's ServerId, so BankAccountId
                            // ends up holding the server id, not a local row id. The first option
                            // has no value.
                            builder.AddAttribute(480, "value", BindConverter.FormatValue(split.BankAccountId));
                            builder.AddAttribute(481, "onchange", EventCallback.Factory.CreateBinder(this, __value => split.BankAccountId = __value, split.BankAccountId));
                            builder.SetUpdatesAttributeName("value");
                            builder.OpenElement(482, "option");
                            builder.AddAttribute(483, "value");
                            builder.AddContent(484, "Search bank account");
                            builder.CloseElement();
                            foreach (var account in _bankAccounts)
                            {
                                builder.OpenElement(485, "option");
                                builder.AddAttribute(486, "value", account.ServerId);
                                builder.AddContent(487, account.DisplayName);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        if (IsBank(split))
                        {
                            // The reference number and note row is added only for bank transfer
                            // splits.
                            builder.OpenElement(488, "div");
                            builder.AddAttribute(489, "class", "row g-2 mt-2");
                            builder.OpenElement(490, "div");
                            builder.AddAttribute(491, "class", "col-12 col-sm-6");
                            builder.AddMarkupContent(492, "<label class=\"form-label mb-1 small\">Ref No.</label>");
                            builder.OpenElement(493, "input");
                            builder.AddAttribute(494, "class", "form-control");
                            builder.AddAttribute(495, "placeholder", "Txn / cheque no.");
                            builder.AddAttribute(496, "value", BindConverter.FormatValue(split.BankReferenceNo));
                            builder.AddAttribute(497, "onchange", EventCallback.Factory.CreateBinder(this, __value => split.BankReferenceNo = __value, split.BankReferenceNo));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.OpenElement(498, "div");
                            builder.AddAttribute(499, "class", "col-12 col-sm-6");
                            builder.AddMarkupContent(500, "<label class=\"form-label mb-1 small\">Note</label>");
                            builder.OpenElement(501, "input");
                            builder.AddAttribute(502, "class", "form-control");
                            builder.AddAttribute(503, "placeholder", "Optional note");
                            builder.AddAttribute(504, "value", BindConverter.FormatValue(split.Note));
                            builder.AddAttribute(505, "onchange", EventCallback.Factory.CreateBinder(this, __value => split.Note = __value, split.Note));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(506, "div");
                builder.AddAttribute(507, "class", "mt-2");
                builder.AddMarkupContent(508, "<label class=\"form-label\">Notes (optional)</label>");
                builder.OpenElement(509, "textarea");
                builder.AddAttribute(510, "class", "form-control");
                builder.AddAttribute(511, "rows", "2");
                // The placeholder changes with the mode, but both modes write to the same
                // _formRemarks sent with the save.
                builder.AddAttribute(512, "placeholder", _activePanel == PanelMode.AddCredit ? "Reference / voucher no." : "Reason / reference");
                builder.AddAttribute(513, "value", BindConverter.FormatValue(_formRemarks));
                builder.AddAttribute(514, "onchange", EventCallback.Factory.CreateBinder(this, __value => _formRemarks = __value, _formRemarks));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(515, "\r\n                ");
                builder.OpenElement(516, "div");
                builder.AddAttribute(517, "class", "modal-footer");
                builder.OpenElement(518, "button");
                builder.AddAttribute(519, "class", "btn " + (_activePanel == PanelMode.AddCredit ? "btn-primary" : "btn-warning"));
                // Disabled while a save is in progress. SubmitTransaction's own guard covers
                // clicks that arrive before the next render.
                builder.AddAttribute(520, "disabled", _formBusy);
                builder.AddAttribute(521, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitTransaction));
                builder.AddContent(522, _activePanel == PanelMode.AddCredit ? "Save Payment" : "Save IN");
                builder.CloseElement();
                builder.OpenElement(523, "button");
                builder.AddAttribute(524, "class", "btn btn-light");
                builder.AddAttribute(525, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
                builder.AddContent(526, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Delete confirmation
            if (_deleteConfirmLocalId.HasValue)
            {
                // Shown while a LocalId is pending. A backdrop click, the close button and Cancel
                // all clear it through CancelDeleteConfirm.
                builder.OpenElement(527, "div");
                builder.AddAttribute(528, "class", "modal fade show d-block account-modal");
                builder.AddAttribute(529, "role", "dialog");
                builder.AddAttribute(530, "aria-modal", "true");
                builder.AddAttribute(531, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteConfirm));
                builder.OpenElement(532, "div");
                builder.AddAttribute(533, "class", "modal-dialog");
                builder.AddEventStopPropagationAttribute(534, "onclick", true);
                builder.OpenElement(535, "div");
                builder.AddAttribute(536, "class", "modal-content");
                builder.OpenElement(537, "div");
                builder.AddAttribute(538, "class", "modal-header");
                builder.AddMarkupContent(539, "<h5 class=\"modal-title\">Delete this transaction?</h5>");
                builder.OpenElement(540, "button");
                builder.AddAttribute(541, "class", "btn-close");
                builder.AddAttribute(542, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteConfirm));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(543, "div");
                builder.AddAttribute(544, "class", "modal-body");
                builder.OpenElement(545, "div");
                builder.AddAttribute(546, "class", "form-check");
                builder.OpenElement(547, "input");
                builder.AddAttribute(548, "class", "form-check-input");
                builder.AddAttribute(549, "type", "checkbox");
                builder.AddAttribute(550, "id", "revertAdvSupplier");
                // Checkbox bound to _deleteRevertToAdvance. SetUpdatesAttributeName uses "checked"
                // because that is the attribute the element changes.
                builder.AddAttribute(551, "checked", BindConverter.FormatValue(_deleteRevertToAdvance));
                builder.AddAttribute(552, "onchange", EventCallback.Factory.CreateBinder(this, __value => _deleteRevertToAdvance = __value, _deleteRevertToAdvance));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                // The label's for attribute matches the checkbox id, so clicking the text toggles
                // the box.
                builder.AddMarkupContent(553, "<label class=\"form-check-label\" for=\"revertAdvSupplier\">Revert to advance (if an OUT transaction was allocated to a bill)</label>");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(554, "div");
                builder.AddAttribute(555, "class", "modal-footer");
                builder.OpenElement(556, "button");
                builder.AddAttribute(557, "class", "btn btn-danger");
                builder.AddAttribute(558, "disabled", _formBusy);
                builder.AddAttribute(559, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteTransactionAsync));
                builder.AddContent(560, "Delete");
                builder.CloseElement();
                builder.OpenElement(561, "button");
                builder.AddAttribute(562, "class", "btn btn-light");
                builder.AddAttribute(563, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDeleteConfirm));
                builder.AddContent(564, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        // Closes the account-page div, which is opened for every branch.
        builder.CloseElement();
    }

    /// <summary>
    /// None means no payment modal. The other two values choose between the payment (OUT) and
    /// purchase (IN) save paths.
    /// </summary>
    private enum PanelMode { None, AddCredit, AddDebit }
}
