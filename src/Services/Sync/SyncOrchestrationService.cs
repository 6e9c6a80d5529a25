/*
 * Runs one full synchronization pass. It first uploads locally pending changes and then downloads
 * server snapshots, through a fixed sequence of push and pull services. Each service result is
 * checked before the next call, and the first failure stops the run. `RunFullSyncAsync` drives the
 * sequence, and `BeginStepAsync`, `CompleteStep` and `FailAsync` update the shared `_steps` list
 * and status fields as it goes. Every state change raises `Progress`, so a UI can re-read `Steps`,
 * `Message` and `SummaryItems` while the run is in flight. An interlocked flag lets only one run
 * proceed at a time.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Models.Sync;

namespace Mirelin.Maui.Services.Sync;

public sealed class SyncOrchestrationService
{
    /// <summary>
    /// Injected services, each called from `RunFullSyncAsync`. `_deliveryNoteSyncService` is called
    /// twice per successful run: once as its own download step and again to reconcile after the
    /// delivery note upload.
    /// </summary>
    private readonly LocalDatabase _localDatabase;
    private readonly LocationSyncService _locationSyncService;
    private readonly StorePushService _storePushService;
    private readonly WarehousePushService _warehousePushService;
    private readonly CategoryPushService _categoryPushService;
    private readonly BrandPushService _brandPushService;
    private readonly UnitPushService _unitPushService;
    private readonly CustomerPushService _customerPushService;
    private readonly SupplierPushService _supplierPushService;
    private readonly CustomerAccountPushService _customerAccountPushService;
    private readonly SupplierAccountPushService _supplierAccountPushService;
    private readonly ExpenseCategoryPushService _expenseCategoryPushService;
    private readonly ExpensePushService _expensePushService;
    private readonly ExpenseSyncService _expenseSyncService;
    private readonly ProductPushService _productPushService;
    private readonly ReferenceSyncService _referenceSyncService;
    private readonly ProductSyncService _productSyncService;
    private readonly StockSyncService _stockSyncService;
    private readonly StockTransferPushService _stockTransferPushService;
    private readonly StockTransferSyncService _stockTransferSyncService;
    private readonly PurchaseReferenceSyncService _purchaseReferenceSyncService;
    private readonly PurchaseSyncService _purchaseSyncService;
    private readonly PurchasePushService _purchasePushService;
    private readonly PurchaseReturnPushService _purchaseReturnPushService;
    private readonly PurchaseReturnSyncService _purchaseReturnSyncService;
    private readonly SaleReferenceSyncService _saleReferenceSyncService;
    private readonly SaleSyncService _saleSyncService;
    private readonly SalePushService _salePushService;
    private readonly PosPushService _posPushService;
    private readonly SaleReturnSyncService _saleReturnSyncService;
    private readonly SaleReturnPushService _saleReturnPushService;
    private readonly QuotationSyncService _quotationSyncService;
    private readonly QuotationPushService _quotationPushService;
    private readonly DeliveryNoteSyncService _deliveryNoteSyncService;
    private readonly DeliveryNotePushService _deliveryNotePushService;
    /// <summary>
    /// Display rows for the run. The order in this list is not the execution order: rows 0–16 are
    /// driven by fixed index, while the last three rows are found by exact `Title` match and run
    /// out of list order. Editing those three titles breaks the lookups.
    /// </summary>
    private readonly List<SyncStepItem> _steps = new()
    {
        new SyncStepItem("Upload Reference Masters, People, Expenses & Products", "Push Categories, Brands, Units, Customers, Suppliers, and Expense Categories first, then pending Customer/Supplier Account payments, Expenses and Products.", "ti-package-export"),
        new SyncStepItem("Upload Purchases", "Push pending Purchase create, update, or delete operations.", "ti-shopping-cart-up"),
        new SyncStepItem("Upload Sales", "Push pending normal Sale operations.", "ti-receipt-2"),
        new SyncStepItem("Upload POS Sales", "Push pending Point of Sale operations.", "ti-device-desktop-up"),
        new SyncStepItem("Upload Sale Returns", "Push pending Sale Return create, update, or delete operations.", "ti-arrow-back-up"),
        new SyncStepItem("Upload Quotations", "Push pending Quotation create, update, or delete operations.", "ti-file-upload"),
        new SyncStepItem("Reference Data", "Refresh Categories, Brands, Units, and Expense Categories.", "ti-database-import"),
        new SyncStepItem("Locations & Settings", "Refresh available Stores and Warehouses.", "ti-map-pin"),
        new SyncStepItem("Products", "Download the latest Product snapshot.", "ti-package-import"),
        new SyncStepItem("Stock", "Refresh Store and Warehouse stock balances.", "ti-building-warehouse"),
        new SyncStepItem("Purchase References & Expenses", "Refresh Suppliers, Payment Methods, Bank Accounts, and the authoritative Expense snapshot.", "ti-users-group"),
        new SyncStepItem("Sale References", "Refresh Customers, balances, and Category Sale rules.", "ti-user-dollar"),
        new SyncStepItem("Quotations", "Download Quotation headers and detail snapshots.", "ti-file-description"),
        new SyncStepItem("Delivery Notes", "Download Delivery Note headers and detail snapshots.", "ti-notes"),
        new SyncStepItem("Purchases", "Download Purchase headers and detail snapshots.", "ti-shopping-cart-copy"),
        new SyncStepItem("Sales", "Download Sale headers and detail snapshots.", "ti-file-invoice"),
        new SyncStepItem("Sale Returns", "Download Sale Return headers and detail snapshots.", "ti-arrow-back-up"),
        new SyncStepItem("Upload Delivery Notes", "Push pending Delivery Note create, update, or delete operations and reconcile the server snapshot.", "ti-truck-delivery"),
        new SyncStepItem("Upload Purchase Returns", "Push pending Purchase Return create, update, or delete operations before Stock and Supplier balance refresh.", "ti-shopping-cart-minus"),
        new SyncStepItem("Purchase Returns", "Download Purchase Return headers and detail snapshots.", "ti-arrow-back-up-double")
    };

    /// <summary>
    /// Raised synchronously after every state change: the reset, each step start, completion or
    /// failure, and the final cleanup. Handlers re-read the public properties rather than receiving
    /// data.
    /// </summary>
    public event Action? Progress;

    /// <summary>
    /// Guard used with `Interlocked`. 0 means idle and 1 means a run holds the slot. It is separate
    /// from `_busy`, which is only the value shown through `IsBusy`.
    /// </summary>
    private int _busyFlag;

    private void RaiseProgress() => Progress?.Invoke();
    /// <summary>
    /// Set to true only after `ResetRunState` has raised its first `Progress`, so that first
    /// notification of a run still reports `IsBusy` as false.
    /// </summary>
    private bool _busy;
    private bool _success;
    /// <summary>
    /// True once a run has ended, whether it succeeded or failed. `ResetRunState` sets it back to
    /// false at the start of each run.
    /// </summary>
    private bool _hasRun;
    /// <summary>
    /// Local wall-clock time of the last finished run, success or failure. It is not cleared when a
    /// new run starts, so it keeps the previous value while a run is in progress.
    /// </summary>
    private DateTime? _lastRunAt;
    private string _message = string.Empty;
    /// <summary>
    /// Index into `_steps` of the step most recently started, or -1 before any step begins. The
    /// catch block uses it to decide which row to mark as an error.
    /// </summary>
    private int _currentStepIndex = -1;
    /// <summary>
    /// Filled only by `BuildSummary` on a fully successful run. It is cleared at the start of every
    /// run, so after a failure it stays empty.
    /// </summary>
    private readonly List<SyncSummaryItem> _summaryItems = new();
    /// <summary>
    /// Takes every push and pull service the run uses. The constructor only stores references and
    /// starts no work.
    /// </summary>
    public SyncOrchestrationService(
        LocalDatabase localDatabase,
        LocationSyncService locationSyncService,
        StorePushService storePushService,
        WarehousePushService warehousePushService,
        CategoryPushService categoryPushService,
        BrandPushService brandPushService,
        UnitPushService unitPushService,
        CustomerPushService customerPushService,
        SupplierPushService supplierPushService,
        CustomerAccountPushService customerAccountPushService,
        SupplierAccountPushService supplierAccountPushService,
        ExpenseCategoryPushService expenseCategoryPushService,
        ExpensePushService expensePushService,
        ExpenseSyncService expenseSyncService,
        ProductPushService productPushService,
        ReferenceSyncService referenceSyncService,
        ProductSyncService productSyncService,
        StockSyncService stockSyncService,
        StockTransferPushService stockTransferPushService,
        StockTransferSyncService stockTransferSyncService,
        PurchaseReferenceSyncService purchaseReferenceSyncService,
        PurchaseSyncService purchaseSyncService,
        PurchasePushService purchasePushService,
        PurchaseReturnPushService purchaseReturnPushService,
        PurchaseReturnSyncService purchaseReturnSyncService,
        SaleReferenceSyncService saleReferenceSyncService,
        SaleSyncService saleSyncService,
        SalePushService salePushService,
        PosPushService posPushService,
        SaleReturnSyncService saleReturnSyncService,
        SaleReturnPushService saleReturnPushService,
        QuotationSyncService quotationSyncService,
        QuotationPushService quotationPushService,
        DeliveryNoteSyncService deliveryNoteSyncService,
        DeliveryNotePushService deliveryNotePushService)
    {
        _localDatabase = localDatabase;
        _locationSyncService = locationSyncService;
        _storePushService = storePushService;
        _warehousePushService = warehousePushService;
        _categoryPushService = categoryPushService;
        _brandPushService = brandPushService;
        _unitPushService = unitPushService;
        _customerPushService = customerPushService;
        _supplierPushService = supplierPushService;
        _customerAccountPushService = customerAccountPushService;
        _supplierAccountPushService = supplierAccountPushService;
        _expenseCategoryPushService = expenseCategoryPushService;
        _expensePushService = expensePushService;
        _expenseSyncService = expenseSyncService;
        _productPushService = productPushService;
        _referenceSyncService = referenceSyncService;
        _productSyncService = productSyncService;
        _stockSyncService = stockSyncService;
            _stockTransferPushService = stockTransferPushService;
            _stockTransferSyncService = stockTransferSyncService;
        _purchaseReferenceSyncService = purchaseReferenceSyncService;
        _purchaseSyncService = purchaseSyncService;
        _purchasePushService = purchasePushService;
        _purchaseReturnPushService = purchaseReturnPushService;
        _purchaseReturnSyncService = purchaseReturnSyncService;
        _saleReferenceSyncService = saleReferenceSyncService;
        _saleSyncService = saleSyncService;
        _salePushService = salePushService;
        _posPushService = posPushService;
        _saleReturnSyncService = saleReturnSyncService;
        _saleReturnPushService = saleReturnPushService;
        _quotationSyncService = quotationSyncService;
        _quotationPushService = quotationPushService;
        _deliveryNoteSyncService = deliveryNoteSyncService;
        _deliveryNotePushService = deliveryNotePushService;
    }

    /// <summary>
    /// Read-only views of the run state. They change only from inside `RunFullSyncAsync` and its
    /// helpers.
    /// </summary>
    public bool IsBusy => _busy;
    public bool Success => _success;
    public bool HasRun => _hasRun;
    public string Message => _message;
    public int CurrentStepIndex => _currentStepIndex;
    public DateTime? LastRunAt => _lastRunAt;
    /// <summary>
    /// Exposes the live `SyncStepItem` objects. Their `State` and `Result` values are changed in
    /// place during a run rather than replaced.
    /// </summary>
    public IReadOnlyList<SyncStepItem> Steps => _steps;
    public IReadOnlyList<SyncSummaryItem> SummaryItems => _summaryItems;

    /// <summary>
    /// Returns false immediately if a run is already active. Otherwise it returns the final
    /// `_success`: true only after every step has passed, and false on the first failed result or
    /// any exception. Of all the services, only the stock transfer push and pull receive
    /// `cancellationToken`.
    /// </summary>
    public async Task<bool> RunFullSyncAsync(CancellationToken cancellationToken = default)
    {
        // Atomically claims the busy slot: 0 becomes 1 only if no run holds it. A second
        // concurrent call sees 1, returns false, and leaves all state untouched.
        if (Interlocked.CompareExchange(ref _busyFlag, 1, 0) != 0)
        {
            return false;
        }

        // Marks every row pending and clears the summary before anything else. Callers never see
        // results from the previous run mixed in with the new one.
        ResetRunState();
        _busy = true;
        // Clears the previous message here, because `ResetRunState` does not touch `_message`.
        _message = string.Empty;
        
        try
        {
            // Runs before any step starts. If it throws, `_currentStepIndex` is still -1, so the
            // catch block falls back to marking row 0 as failed.
            await IncrementalSyncRunner.EnsureProtocolAsync(await _localDatabase.GetConnectionAsync());
            // Step 0 groups all the master-data uploads. Each push result is checked as soon as it
            // returns, and the first one with `Success` false ends the run on row 0. Pushes later
            // in this step are then not attempted.
            await BeginStepAsync(0);
            // Stores and warehouses are pushed first in this step, ahead of the category, brand
            // and unit pushes.
            var storePushResult = await _storePushService.PushPendingAsync();
            if (!storePushResult.Success)
            {
                await FailAsync(0, storePushResult.Message);
                return false;
            }

            var warehousePushResult = await _warehousePushService.PushPendingAsync();
            if (!warehousePushResult.Success)
            {
                await FailAsync(0, warehousePushResult.Message);
                return false;
            }

            var categoryPushResult = await _categoryPushService.PushPendingAsync();
            if (!categoryPushResult.Success)
            {
                await FailAsync(0, categoryPushResult.Message);
                return false;
            }

            var brandPushResult = await _brandPushService.PushPendingAsync();
            if (!brandPushResult.Success)
            {
                await FailAsync(0, brandPushResult.Message);
                return false;
            }

            var unitPushResult = await _unitPushService.PushPendingAsync();
            if (!unitPushResult.Success)
            {
                await FailAsync(0, unitPushResult.Message);
                return false;
            }

            // Customers and suppliers are pushed before their account payments further down.
            var customerPushResult = await _customerPushService.PushPendingAsync();
            if (!customerPushResult.Success)
            {
                await FailAsync(0, customerPushResult.Message);
                return false;
            }

            var supplierPushResult = await _supplierPushService.PushPendingAsync();
            if (!supplierPushResult.Success)
            {
                await FailAsync(0, supplierPushResult.Message);
                return false;
            }

            // Customer and supplier account payments are pushed after the customer and supplier
            // records themselves.
            var customerAccountPushResult = await _customerAccountPushService.PushPendingAsync();
            if (!customerAccountPushResult.Success)
            {
                await FailAsync(0, customerAccountPushResult.Message);
                return false;
            }

            var supplierAccountPushResult = await _supplierAccountPushService.PushPendingAsync();
            if (!supplierAccountPushResult.Success)
            {
                await FailAsync(0, supplierAccountPushResult.Message);
                return false;
            }

            // Expense categories are pushed before expenses in this step.
            var expenseCategoryPushResult = await _expenseCategoryPushService.PushPendingAsync();
            if (!expenseCategoryPushResult.Success)
            {
                await FailAsync(0, expenseCategoryPushResult.Message);
                return false;
            }

            var expensePushResult = await _expensePushService.PushPendingAsync();
            if (!expensePushResult.Success)
            {
                await FailAsync(0, expensePushResult.Message);
                return false;
            }

            // Products are pushed last in step 0, after the category, brand and unit pushes.
            var pushResult = await _productPushService.PushPendingAsync();
            if (!pushResult.Success)
            {
                await FailAsync(0, pushResult.Message);
                return false;
            }

            // Row 0's result joins every pushed and review count into one line. For example, 3
            // stores pushed with 1 needing review shows as "Stores 3 pushed / 1 review".
            CompleteStep(
                0,
                $"Stores {storePushResult.PushedCount} pushed / {storePushResult.NeedsReviewCount} review • " +
                $"Warehouses {warehousePushResult.PushedCount} pushed / {warehousePushResult.NeedsReviewCount} review • " +
                $"Categories {categoryPushResult.PushedCount} pushed / {categoryPushResult.NeedsReviewCount} review • " +
                $"Brands {brandPushResult.PushedCount} pushed / {brandPushResult.NeedsReviewCount} review • " +
                $"Units {unitPushResult.PushedCount} pushed / {unitPushResult.NeedsReviewCount} review • " +
                $"Customers {customerPushResult.PushedCount} pushed / {customerPushResult.NeedsReviewCount} review • " +
                $"Suppliers {supplierPushResult.PushedCount} pushed / {supplierPushResult.NeedsReviewCount} review • " +
                $"Customer Accounts {customerAccountPushResult.PushedCount} pushed / {customerAccountPushResult.NeedsReviewCount} review • " +
                $"Supplier Accounts {supplierAccountPushResult.PushedCount} pushed / {supplierAccountPushResult.NeedsReviewCount} review • " +
                $"Expense Categories {expenseCategoryPushResult.PushedCount} pushed / {expenseCategoryPushResult.NeedsReviewCount} review • " +
                $"Expenses {expensePushResult.PushedCount} pushed / {expensePushResult.NeedsReviewCount} review • " +
                $"Products {pushResult.PushedCount} pushed / {pushResult.NeedsReviewCount} review");

            // Purchases are uploaded right after the master data.
            await BeginStepAsync(1);
            var purchasePushResult = await _purchasePushService.PushPendingAsync();
            if (!purchasePushResult.Success)
            {
                await FailAsync(1, purchasePushResult.Message);
                return false;
            }

            CompleteStep(1, $"{purchasePushResult.PushedCount} pushed • {purchasePushResult.NeedsReviewCount} need review");

            // Purchase returns are uploaded directly after purchases, but their row sits near the
            // end of `_steps`, so its index is looked up by title. If the title is missing,
            // `FindIndex` gives -1 and `BeginStepAsync(-1)` throws when it indexes the list. The
            // catch block then sees `_currentStepIndex` -1 and marks row 0 instead.
            var purchaseReturnPushStepIndex = _steps.FindIndex(x => x.Title == "Upload Purchase Returns");
            await BeginStepAsync(purchaseReturnPushStepIndex);
            var purchaseReturnPushResult = await _purchaseReturnPushService.PushPendingAsync();
            if (!purchaseReturnPushResult.Success)
            {
                await FailAsync(purchaseReturnPushStepIndex, purchaseReturnPushResult.Message);
                return false;
            }

            CompleteStep(
                purchaseReturnPushStepIndex,
                $"{purchaseReturnPushResult.PushedCount} pushed • {purchaseReturnPushResult.NeedsReviewCount} need review");

            // Sale uploads come after both purchase uploads.
            await BeginStepAsync(2);
            var salePushResult = await _salePushService.PushPendingAsync();
            if (!salePushResult.Success)
            {
                await FailAsync(2, salePushResult.Message);
                return false;
            }

            CompleteStep(2, $"{salePushResult.PushedCount} pushed • {salePushResult.NeedsReviewCount} need review");

            // POS sales are uploaded separately from normal sales, on row 3.
            await BeginStepAsync(3);
            var posPushResult = await _posPushService.PushPendingAsync();
            if (!posPushResult.Success)
            {
                await FailAsync(3, posPushResult.Message);
                return false;
            }

            CompleteStep(3, $"{posPushResult.PushedCount} pushed • {posPushResult.NeedsReviewCount} need review");

            // Sale returns are uploaded after the sales they may refer to.
            await BeginStepAsync(4);
            var saleReturnPushResult = await _saleReturnPushService.PushPendingAsync();
            if (!saleReturnPushResult.Success)
            {
                await FailAsync(4, saleReturnPushResult.Message);
                return false;
            }

            CompleteStep(
                4,
                $"{saleReturnPushResult.PushedCount} pushed • {saleReturnPushResult.NeedsReviewCount} need review");

                // The quotation upload is the last push before the download steps begin at row 6.
                await BeginStepAsync(5);
            var quotationPushResult = await _quotationPushService.PushPendingAsync();
            if (!quotationPushResult.Success)
            {
                await FailAsync(5, quotationPushResult.Message);
                return false;
            }

            CompleteStep(
                5,
                $"{quotationPushResult.PushedCount} pushed • {quotationPushResult.NeedsReviewCount} need review");

            // From here on the run downloads. All pending uploads above have already been sent,
            // apart from stock transfers and delivery notes.
            await BeginStepAsync(6);
            var result = await _referenceSyncService.PullAsync();
            if (!result.Success)
            {
                await FailAsync(6, result.Message);
                return false;
            }

            CompleteStep(6, $"Categories {result.CategoriesChanged} • Brands {result.BrandsChanged} • Units {result.UnitsChanged} • Expense Categories {result.ExpenseCategoriesChanged}");

            // Stores and warehouses are refreshed after the reference data.
            await BeginStepAsync(7);
            var locationResult = await _locationSyncService.PullAsync();
            if (!locationResult.Success)
            {
                await FailAsync(7, locationResult.Message);
                return false;
            }

            CompleteStep(7, $"Stores {locationResult.StoreCount} • Warehouses {locationResult.WarehouseCount}");

            // Products are downloaded after the reference data and locations.
            await BeginStepAsync(8);
            var productResult = await _productSyncService.PullAsync();
            if (!productResult.Success)
            {
                await FailAsync(8, productResult.Message);
                return false;
            }

            CompleteStep(8, $"{productResult.ChangedCount} Products refreshed");

            // Row 9 first pushes and pulls stock transfers, then refreshes balances.
            await BeginStepAsync(9);
                // Neither stock transfer call's result is checked. Only an exception from them
                // stops the run, through the catch block on row 9.
                await _stockTransferPushService.PushPendingAsync(cancellationToken);
                await _stockTransferSyncService.PullAsync(cancellationToken);
            // Only this balance refresh decides whether row 9 succeeds or fails.
            var stockResult = await _stockSyncService.PullAsync();
            if (!stockResult.Success)
            {
                await FailAsync(9, stockResult.Message);
                return false;
            }

            CompleteStep(
                9,
                $"Balances {stockResult.BalanceCount} • Stores {stockResult.StoreBalanceCount} • Warehouses {stockResult.WarehouseBalanceCount}");

            // Row 10 combines two pulls: purchase references, then expenses. Either one failing
            // marks row 10 as the failed row.
            await BeginStepAsync(10);
            var purchaseReferenceResult = await _purchaseReferenceSyncService.PullAsync();
            if (!purchaseReferenceResult.Success)
            {
                await FailAsync(10, purchaseReferenceResult.Message);
                return false;
            }

            // The expense download runs after the expense upload in step 0.
            var expenseResult = await _expenseSyncService.PullAsync();
            if (!expenseResult.Success)
            {
                await FailAsync(10, expenseResult.Message);
                return false;
            }

            CompleteStep(
                10,
                $"Suppliers {purchaseReferenceResult.SupplierCount} • Payment Methods {purchaseReferenceResult.PaymentMethodCount} • Banks {purchaseReferenceResult.BankAccountCount} • Expenses {expenseResult.ExpenseCount}");

            // Customers, their balances and category sale rules are refreshed here.
            await BeginStepAsync(11);
            var saleReferenceResult = await _saleReferenceSyncService.PullAsync();
            if (!saleReferenceResult.Success)
            {
                await FailAsync(11, saleReferenceResult.Message);
                return false;
            }

            CompleteStep(
                11,
                $"Customers {saleReferenceResult.CustomerCount} • Category Rules {saleReferenceResult.CategoryRuleCount}");

            // Rows 12 to 16 download document headers and detail snapshots. Each one stops the run
            // on its own failure.
            await BeginStepAsync(12);
            var quotationResult = await _quotationSyncService.PullAsync();
            if (!quotationResult.Success)
            {
                await FailAsync(12, quotationResult.Message);
                return false;
            }

            CompleteStep(
                12,
                $"Quotations {quotationResult.QuotationCount} • Detail snapshots {quotationResult.DetailSnapshotCount}");

            // This first delivery note pull supplies the counts used in the final message and
            // summary.
            await BeginStepAsync(13);
            var deliveryNoteResult = await _deliveryNoteSyncService.PullAsync();
            if (!deliveryNoteResult.Success)
            {
                await FailAsync(13, deliveryNoteResult.Message);
                return false;
            }

            CompleteStep(
                13,
                $"Delivery Notes {deliveryNoteResult.DeliveryNoteCount} • Detail snapshots {deliveryNoteResult.DetailSnapshotCount}");

            // Purchases are downloaded before purchase returns.
            await BeginStepAsync(14);
            var purchaseResult = await _purchaseSyncService.PullAsync();
            if (!purchaseResult.Success)
            {
                await FailAsync(14, purchaseResult.Message);
                return false;
            }

            CompleteStep(
                14,
                $"Purchases {purchaseResult.PurchaseCount} • Detail snapshots {purchaseResult.DetailSnapshotCount}");

            // Purchase returns are downloaded right after purchases, on the last row of `_steps`,
            // which is located by its exact title. The same -1 path described for the purchase
            // return upload applies here.
            var purchaseReturnPullStepIndex = _steps.FindIndex(x => x.Title == "Purchase Returns");
            await BeginStepAsync(purchaseReturnPullStepIndex);
            var purchaseReturnResult = await _purchaseReturnSyncService.PullAsync();
            if (!purchaseReturnResult.Success)
            {
                await FailAsync(purchaseReturnPullStepIndex, purchaseReturnResult.Message);
                return false;
            }

            CompleteStep(
                purchaseReturnPullStepIndex,
                $"Purchase Returns {purchaseReturnResult.PurchaseReturnCount} • Detail snapshots {purchaseReturnResult.DetailSnapshotCount}");

            // Sales are downloaded after the purchase side has finished.
            await BeginStepAsync(15);
            var saleResult = await _saleSyncService.PullAsync();
            if (!saleResult.Success)
            {
                await FailAsync(15, saleResult.Message);
                return false;
            }

            CompleteStep(
                15,
                $"Sales {saleResult.SaleCount} • Detail snapshots {saleResult.DetailSnapshotCount}");

            // Sale returns are downloaded after sales, on row 16.
            await BeginStepAsync(16);
            var saleReturnResult = await _saleReturnSyncService.PullAsync();
            if (!saleReturnResult.Success)
            {
                await FailAsync(16, saleReturnResult.Message);
                return false;
            }

            CompleteStep(
                16,
                $"Sale Returns {saleReturnResult.SaleReturnCount} • Detail snapshots {saleReturnResult.DetailSnapshotCount}");

                // Delivery notes are uploaded last of all, after every download. Their row is
                // located by title.
                var deliveryNotePushStepIndex = _steps.FindIndex(x => x.Title == "Upload Delivery Notes");
                await BeginStepAsync(deliveryNotePushStepIndex);
                var deliveryNotePushResult = await _deliveryNotePushService.PushPendingAsync();
                if (!deliveryNotePushResult.Success)
                {
                    await FailAsync(deliveryNotePushStepIndex, deliveryNotePushResult.Message);
                    return false;
                }

                // Pulls delivery notes a second time so the local copy reflects what the upload
                // just changed on the server. Its counts are shown only as "server snapshot
                // refreshed" and do not replace `deliveryNoteResult`.
                var deliveryNoteReconcileResult = await _deliveryNoteSyncService.PullAsync();
                if (!deliveryNoteReconcileResult.Success)
                {
                    // Prefixes the service message so the user can tell that the upload itself
                    // went through before the reconciliation failed.
                    await FailAsync(
                        deliveryNotePushStepIndex,
                        "Delivery Notes were uploaded, but server reconciliation failed. " + deliveryNoteReconcileResult.Message);
                    return false;
                }

                // Records the upload counts, then notes the refresh. The reconciliation pull's own
                // counts are not shown.
                CompleteStep(
                    deliveryNotePushStepIndex,
                    $"{deliveryNotePushResult.PushedCount} pushed • {deliveryNotePushResult.NeedsReviewCount} need review • " +
                    "server snapshot refreshed");

            // Reached only when every step has passed. From here on, every result variable above
            // holds a successful result.
            _success = true;
            _hasRun = true;
            // `DateTime.Now` records local time, which matches `FailAsync`.
            _lastRunAt = DateTime.Now;
            // Builds one long message from the counts of nearly every step. The delivery note
            // counts come from the first delivery note pull, not the reconciliation pull.
            _message =
                $"Synchronization complete. " +
                $"Uploaded Categories: {categoryPushResult.PushedCount}, " +
                $"Category Needs Review: {categoryPushResult.NeedsReviewCount}, " +
                $"Uploaded Brands: {brandPushResult.PushedCount}, " +
                $"Brand Needs Review: {brandPushResult.NeedsReviewCount}, " +
                $"Uploaded Customers: {customerPushResult.PushedCount}, " +
                $"Customer Needs Review: {customerPushResult.NeedsReviewCount}, " +
                $"Uploaded Suppliers: {supplierPushResult.PushedCount}, " +
                $"Supplier Needs Review: {supplierPushResult.NeedsReviewCount}, " +
                $"Uploaded Products: {pushResult.PushedCount}, " +
                $"Product Needs Review: {pushResult.NeedsReviewCount}, " +
                $"Categories Refreshed: {result.CategoriesChanged}, " +
                $"Brands: {result.BrandsChanged}, " +
                $"Units: {result.UnitsChanged}, " +
                $"Expense Categories Refreshed: {result.ExpenseCategoriesChanged}, " +
                $"Expense Categories Pushed: {expenseCategoryPushResult.PushedCount}, " +
                $"Expense Category Needs Review: {expenseCategoryPushResult.NeedsReviewCount}, " +
                $"Expenses Pushed: {expensePushResult.PushedCount}, " +
                $"Expense Needs Review: {expensePushResult.NeedsReviewCount}, " +
                $"Expenses Available: {expenseResult.ExpenseCount}, " +
                $"Stores Available: {locationResult.StoreCount}, " +
                $"Warehouses Available: {locationResult.WarehouseCount}, " +
                $"Stock Balances: {stockResult.BalanceCount}, " +
                $"Store Balances: {stockResult.StoreBalanceCount}, " +
                $"Warehouse Balances: {stockResult.WarehouseBalanceCount}, " +
                $"Suppliers: {purchaseReferenceResult.SupplierCount}, " +
                $"Payment Methods: {purchaseReferenceResult.PaymentMethodCount}, " +
                $"Bank Accounts: {purchaseReferenceResult.BankAccountCount}, " +
                $"Customers: {saleReferenceResult.CustomerCount}, " +
                $"Category Sale Rules: {saleReferenceResult.CategoryRuleCount}, " +
                $"Quotations Available: {quotationResult.QuotationCount}, " +
                $"Quotation Details Refreshed: {quotationResult.DetailSnapshotCount}, " +
                $"Quotations Pushed: {quotationPushResult.PushedCount}, " +
                $"Quotations Need Review: {quotationPushResult.NeedsReviewCount}, " +
                $"Delivery Notes Available: {deliveryNoteResult.DeliveryNoteCount}, " +
                $"Delivery Note Details Refreshed: {deliveryNoteResult.DetailSnapshotCount}, " +
                $"Purchases Available: {purchaseResult.PurchaseCount}, " +
                $"Purchase Details Refreshed: {purchaseResult.DetailSnapshotCount}, " +
                $"Sales Available: {saleResult.SaleCount}, " +
                $"Sale Details Refreshed: {saleResult.DetailSnapshotCount}, " +
                $"Sale Returns Available: {saleReturnResult.SaleReturnCount}, " +
                $"Sale Return Details Refreshed: {saleReturnResult.DetailSnapshotCount}, " +
                $"Purchases Pushed: {purchasePushResult.PushedCount}, " +
                $"Purchases Need Review: {purchasePushResult.NeedsReviewCount}, " +
                $"Purchase Returns Pushed: {purchaseReturnPushResult.PushedCount}, " +
                $"Purchase Returns Need Review: {purchaseReturnPushResult.NeedsReviewCount}, " +
                $"Purchase Returns Available: {purchaseReturnResult.PurchaseReturnCount}, " +
                $"Sales Pushed: {salePushResult.PushedCount}, " +
                $"Sales Need Review: {salePushResult.NeedsReviewCount}, " +
                $"Sale Returns Pushed: {saleReturnPushResult.PushedCount}, " +
                $"Sale Returns Need Review: {saleReturnPushResult.NeedsReviewCount}, " +
                $"POS Sales Pushed: {posPushResult.PushedCount}, " +
                $"POS Sales Need Review: {posPushResult.NeedsReviewCount}, " +
                $"Downloaded Products: {productResult.ChangedCount}.";

            // Passes 32 counts by position, and every parameter is an `int`. Reordering an
            // argument still compiles but puts the number under the wrong label. The "Expense
            // Categories Available" slot receives `ExpenseCategoriesChanged` from the row 6
            // reference pull.
            BuildSummary(
                categoryPushResult.PushedCount,
                categoryPushResult.NeedsReviewCount,
                brandPushResult.PushedCount,
                brandPushResult.NeedsReviewCount,
                expenseCategoryPushResult.PushedCount,
                expenseCategoryPushResult.NeedsReviewCount,
                result.ExpenseCategoriesChanged,
                expensePushResult.PushedCount,
                expensePushResult.NeedsReviewCount,
                expenseResult.ExpenseCount,
                pushResult.PushedCount,
                pushResult.NeedsReviewCount,
                purchasePushResult.PushedCount,
                purchasePushResult.NeedsReviewCount,
                purchaseReturnPushResult.PushedCount,
                purchaseReturnPushResult.NeedsReviewCount,
                purchaseReturnResult.PurchaseReturnCount,
                salePushResult.PushedCount,
                salePushResult.NeedsReviewCount,
                saleReturnPushResult.PushedCount,
                saleReturnPushResult.NeedsReviewCount,
                posPushResult.PushedCount,
                posPushResult.NeedsReviewCount,
                productResult.ChangedCount,
                stockResult.BalanceCount,
                quotationResult.QuotationCount,
                quotationPushResult.PushedCount,
                quotationPushResult.NeedsReviewCount,
                deliveryNoteResult.DeliveryNoteCount,
                purchaseResult.PurchaseCount,
                saleResult.SaleCount,
                saleReturnResult.SaleReturnCount);
        }
        catch
        {
            // Any exception lands here, including a cancellation from the stock transfer calls.
            // The error is shown on the running row, or on row 0 when no valid row has started yet
            // (index -1 or out of range).
            var fallbackIndex = _currentStepIndex >= 0 && _currentStepIndex < _steps.Count
                ? _currentStepIndex
                : 0;

            // A single generic message replaces the exception details. Rows that had already
            // completed keep their completed state.
            await FailAsync(fallbackIndex, "Unexpected error while synchronizing data.");
        }
        finally
        {
            // Runs on every exit path, including the early `return false` after `FailAsync`, so
            // the busy slot is always released.
            _busy = false;
            // Releases the guard only after `_busy` is cleared, so a new run cannot start while
            // `IsBusy` still reads true.
            Interlocked.Exchange(ref _busyFlag, 0);
            // Final notification, so listeners see `IsBusy` false.
            RaiseProgress();
        }

        // Reached after the catch block or a normal finish. Early failures return false directly.
        return _success;
    }

    /// <summary>
    /// Prepares the step rows and flags for a fresh run. It leaves `_message` and `_lastRunAt` as
    /// they were.
    /// </summary>
    private void ResetRunState()
    {
        _success = false;
        _hasRun = false;
        _currentStepIndex = -1;
        _summaryItems.Clear();

        // Every row goes back to "pending" with an empty result, so a row never started in this
        // run stays pending even if the run fails.
        foreach (var item in _steps)
        {
            item.State = "pending";
            item.Result = string.Empty;
        }

        RaiseProgress();
    }

    /// <summary>
    /// Records the index before touching the list. A bad index therefore still ends up in
    /// `_currentStepIndex` before the indexer throws.
    /// </summary>
    private async Task BeginStepAsync(int index)
    {
        _currentStepIndex = index;
        _steps[index].State = "running";
        _steps[index].Result = "Synchronizing...";
        RaiseProgress();

        // Completes synchronously. The async signature only lets callers `await` it the same way
        // as the other steps.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Marks the row "completed" with its count text. It does not move `_currentStepIndex`, which
    /// keeps pointing at this row until the next `BeginStepAsync`.
    /// </summary>
    private void CompleteStep(int index, string result)
    {
        _steps[index].State = "completed";
        _steps[index].Result = result;
        RaiseProgress();
    }

    /// <summary>
    /// Records a failed run and marks the given row as "error". Rows after it stay "pending".
    /// </summary>
    private async Task FailAsync(int index, string message)
    {
        _success = false;
        _hasRun = true;
        // A null, empty or whitespace message from a service becomes the generic "Synchronization
        // failed.", so the error row always has text.
        _message = string.IsNullOrWhiteSpace(message)
            ? "Synchronization failed."
            : message;
        _lastRunAt = DateTime.Now;

        // Out-of-range indexes, such as -1, still set the message and flags but change no row.
        if (index >= 0 && index < _steps.Count)
        {
            _steps[index].State = "error";
            _steps[index].Result = _message;
        }

        RaiseProgress();

        // Completes synchronously, like `BeginStepAsync`.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilds the summary grid from the counts in the order they are passed. The parameter order
    /// and the order of `Add` calls below both fix the order in which rows appear.
    /// </summary>
    private void BuildSummary(
        int categoriesPushed,
        int categoriesReview,
        int brandsPushed,
        int brandsReview,
        int expenseCategoriesPushed,
        int expenseCategoriesReview,
        int expenseCategoriesAvailable,
        int expensesPushed,
        int expensesReview,
        int expensesAvailable,
        int productsPushed,
        int productsReview,
        int purchasesPushed,
        int purchasesReview,
        int purchaseReturnsPushed,
        int purchaseReturnsReview,
        int purchaseReturnsAvailable,
        int salesPushed,
        int salesReview,
        int saleReturnsPushed,
        int saleReturnsReview,
        int posPushed,
        int posReview,
        int productsDownloaded,
            int stockBalances,
            int quotationsAvailable,
            int quotationsPushed,
            int quotationsNeedReview,
            int deliveryNotesAvailable,
        int purchasesAvailable,
        int salesAvailable,
        int saleReturnsAvailable)
    {
        // Clears the list again, so calling this twice in one run never duplicates rows.
        _summaryItems.Clear();
        // One row per parameter, with each count formatted by `ToString()` in the current culture.
        _summaryItems.Add(new SyncSummaryItem("Categories Pushed", categoriesPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Category Review", categoriesReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Brands Pushed", brandsPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Brand Review", brandsReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expense Categories Pushed", expenseCategoriesPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expense Category Review", expenseCategoriesReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expense Categories Available", expenseCategoriesAvailable.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expenses Pushed", expensesPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expense Review", expensesReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Expenses Available", expensesAvailable.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Products Pushed", productsPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Product Review", productsReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchases Pushed", purchasesPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchase Review", purchasesReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchase Returns Pushed", purchaseReturnsPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchase Return Review", purchaseReturnsReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchase Returns Available", purchaseReturnsAvailable.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Sales Pushed", salesPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Sale Review", salesReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Sale Returns Pushed", saleReturnsPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Sale Return Review", saleReturnsReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("POS Pushed", posPushed.ToString()));
        _summaryItems.Add(new SyncSummaryItem("POS Review", posReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Products Downloaded", productsDownloaded.ToString()));
        // Only the total balance count is listed here. The store and warehouse balance counts
        // appear only in the message.
        _summaryItems.Add(new SyncSummaryItem("Stock Balances", stockBalances.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Quotations Available", quotationsAvailable.ToString()));
            _summaryItems.Add(new SyncSummaryItem("Quotations Pushed", quotationsPushed.ToString()));
            _summaryItems.Add(new SyncSummaryItem("Quotations Need Review", quotationsNeedReview.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Delivery Notes Available", deliveryNotesAvailable.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Purchases Available", purchasesAvailable.ToString()));
        _summaryItems.Add(new SyncSummaryItem("Sales Available", salesAvailable.ToString()));
        // The last of 32 rows. The summary list has exactly as many entries as this method has
        // parameters.
        _summaryItems.Add(new SyncSummaryItem("Sale Returns Available", saleReturnsAvailable.ToString()));
    }
}
