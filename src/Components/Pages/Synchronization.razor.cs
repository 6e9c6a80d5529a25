/*
 * Code-behind for the Blazor page that starts a full synchronization through SyncEngine, shows its
 * step-by-step progress, and lets the user work through queue items whose Status is "NeedsReview".
 * The sync state is read live from SyncEngine through accessor properties. The page subscribes to
 * its Progress event on init and unsubscribes on Dispose, re-rendering on each notification. After
 * every run, LoadConflictsAsync re-reads the conflict queue and the customer, supplier and product
 * name lookups that GetConflictRecordLabel uses to turn payload JSON into readable card labels.
 * Opening a conflict fetches advice from ConflictResolver and drives a three-step panel whose
 * retry and discard actions reload the queue when they succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Components.Pages;

public partial class Synchronization : ComponentBase, IDisposable
{
    /// <summary>
    /// Cleared and refilled in place by LoadConflictsAsync, newest LastAttemptAtUtc first;
    /// SkipToNextConflict walks it by position.
    /// </summary>
    private readonly List<SyncQueueItem> _conflicts = new();
    /// <summary>
    /// Null means the resolution panel is closed; after each reload it is re-pointed to the fresh
    /// item with the same OperationId, or set to null if that item no longer needs review.
    /// </summary>
    private SyncQueueItem? _selectedConflict;
    private ConflictAdvice? _selectedAdvice;
    /// <summary>
    /// Kept within 0..2 by the Next/Previous helpers and reset to 0 whenever a conflict is opened
    /// or closed.
    /// </summary>
    private int _resolutionStep;
    /// <summary>
    /// Prevents overlapping retry/discard calls and stops CloseConflict while a resolver call is
    /// pending.
    /// </summary>
    private bool _actionBusy;
    private bool _actionSucceeded;
    private bool _showSuccessMessage;
    /// <summary>
    /// True at init only if the engine is already busy, and set when the user starts a run; while
    /// false, the Display* helpers and EffectiveStepState show zero/pending even if the engine
    /// still holds results of an earlier run.
    /// </summary>
    private bool _sessionActive;
    private string _actionMessage = string.Empty;
    /// <summary>
    /// Keyed by ServerId and rebuilt only when conflicts exist, otherwise the previous contents
    /// remain; ServerId values must be unique per table because ToDictionary throws on a repeated
    /// key.
    /// </summary>
    private Dictionary<int, string> _customerNames = new();
    private Dictionary<int, string> _supplierNames = new();
    private Dictionary<int, string> _productNames = new();

    // ── State mirrored from the singleton SyncOrchestrationService ──────────
    // Pages do not own their sync state: the service does, so navigating
    // away (which disposes this page) does not discard an in-flight or
    // just-finished synchronization. These remain as thin accessors so the
    // shared markup below can keep binding to plain field-looking names.
    private bool _busy => SyncEngine.IsBusy;
    private bool _success => SyncEngine.Success;
    private bool _hasRun => SyncEngine.HasRun;
    private string _message => SyncEngine.Message;
    private int _currentStepIndex => SyncEngine.CurrentStepIndex;
    private DateTime? _lastRunAt => SyncEngine.LastRunAt;
    private IReadOnlyList<SyncStepItem> _steps => SyncEngine.Steps;
    private IReadOnlyList<SyncSummaryItem> _summaryItems => SyncEngine.SummaryItems;

    protected override async Task OnInitializedAsync()
    {
        // Returning to the page during an in-flight run shows the live steps rather than a pending
        // list.
        _sessionActive = SyncEngine.IsBusy;
        // Must stay paired with the unsubscribe in Dispose.
        SyncEngine.Progress += OnEngineProgress;
        await LoadConflictsAsync();
    }

    private void OnEngineProgress()
    {
        // Progress may be raised outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync and not awaited.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Without this, the service would keep the disposed page reachable and keep calling
        // StateHasChanged on it.
        SyncEngine.Progress -= OnEngineProgress;
    }

    private string AlertClass =>
        _success
            ? "alert-success"
            : "alert-danger";

    private int CompletedStepCount =>
    _steps.Count(x => x.State == "completed");

    private string EffectiveStepState(SyncStepItem step)
    {
        if (!_sessionActive)
        {
            // Before a session starts here, every step renders as pending regardless of what the
            // engine reports.
            return "pending";
        }

        return step.State;
    }

    private int ProgressPercent
    {
        get
        {
            if (_steps.Count == 0)
            {
                return 0;
            }

            // Example: 3 of 7 completed gives 300/7 = 42.86, shown as 43; Math.Round defaults to
            // rounding halves to even, so 1 of 8 (12.5) shows 12.
            return (int)Math.Round(
                CompletedStepCount * 100d / _steps.Count);
        }
    }

    private int DisplayStepsCount =>
        _sessionActive ? _steps.Count : 0;

    private int DisplayCompletedStepCount =>
        _sessionActive ? CompletedStepCount : 0;

    private int DisplayProgressPercent =>
        _sessionActive ? ProgressPercent : 0;

    private string CurrentStatusTitle
    {
        get
        {
            // The index is bounds-checked because the engine may report a position outside the
            // step list; the branch order is live step, then idle or never-run, then final
            // outcome.
            if (_busy &&
                _currentStepIndex >= 0 &&
                _currentStepIndex < _steps.Count)
            {
                return _steps[_currentStepIndex].Title;
            }

            // A run finished before this page's session began still reads as ready, matching the
            // pending step display.
            if (!_sessionActive || !_hasRun)
            {
                return "Ready to synchronize";
            }

            return _success
                ? "All synchronization stages completed"
                : "Synchronization requires attention";
        }
    }

    private string CurrentStatusDetail
    {
        get
        {
            if (_busy &&
                _currentStepIndex >= 0 &&
                _currentStepIndex < _steps.Count)
            {
                return _steps[_currentStepIndex].Detail;
            }

            if (!_sessionActive || !_hasRun)
            {
                return "Press Synchronize Now to upload pending changes and refresh server data.";
            }

            return _success
                ? "Local and server data have been synchronized successfully."
                : "Review the failed stage below, then retry synchronization.";
        }
    }

    // ============================================================
    //  ACTIONS
    // ============================================================

    private async Task SynchronizeAsync()
    {
        // A second request while busy only warns and leaves _sessionActive and the success banner
        // untouched.
        if (SyncEngine.IsBusy)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.warning",
                "Synchronization is already in progress.",
                "Please wait",
                "sync");

            return;
        }

        // The banner is hidden for the duration of the run, and the session is marked active so
        // progress becomes visible.
        _showSuccessMessage = false;
        _sessionActive = true;

        try
        {
            // Step progress arrives through the Progress event while this await is pending; only
            // the final bool is read here.
            var ok = await SyncEngine.RunFullSyncAsync();

            if (ok)
            {
                // The success banner is set only after the profile refresh; if RefreshAsync
                // throws, the banner stays hidden and the finally block still runs.
                await ProfileSync.RefreshAsync();

                _showSuccessMessage = true;
                return;
            }

            _showSuccessMessage = false;

            // The engine's own Message is shown in the error toast; 4500 is passed through to the
            // toast helper as an extra argument.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                SyncEngine.Message,
                "Synchronization Error",
                "sync",
                4500);
        }
        finally
        {
            // Runs on success, failure or exception, since any run can add or clear NeedsReview
            // items.
            await LoadConflictsAsync();
        }
    }

    private async Task LoadConflictsAsync()
    {
        var db = await LocalDatabase.GetConnectionAsync();
        var conflicts = await db.Table<SyncQueueItem>()
            .Where(x => x.Status == "NeedsReview")
            .OrderByDescending(x => x.LastAttemptAtUtc)
            .ToListAsync();

        _conflicts.Clear();
        _conflicts.AddRange(conflicts);

        // Keeps the open panel attached to current data after a reload.
        if (_selectedConflict is not null)
        {
            _selectedConflict = _conflicts.FirstOrDefault(
                x => x.OperationId == _selectedConflict.OperationId);
            _selectedAdvice = _selectedConflict is null
                ? null
                : ConflictResolver.GetAdvice(_selectedConflict);
        }

        // The lookups are only used to label conflict cards, so the three table reads are skipped
        // when the queue is empty.
        if (_conflicts.Count > 0)
        {
            var customers = await db.Table<LocalCustomer>().ToListAsync();
            _customerNames = customers.ToDictionary(x => x.ServerId, x => x.Name);

            var suppliers = await db.Table<LocalSupplier>().ToListAsync();
            _supplierNames = suppliers.ToDictionary(x => x.ServerId, x => x.Name);

            var products = await db.Table<LocalProduct>().ToListAsync();
            // Products without a ServerId cannot be referenced by payload ids and are left out of
            // the lookup.
            _productNames = products
                .Where(x => x.ServerId.HasValue)
                .ToDictionary(x => x.ServerId!.Value, x => x.Name);
        }

        // Marshalled through InvokeAsync because this method is also reached from event-driven
        // action handlers.
        await InvokeAsync(StateHasChanged);
    }

    private void OpenConflict(SyncQueueItem conflict)
    {
        _selectedConflict = conflict;
        _selectedAdvice = ConflictResolver.GetAdvice(conflict);
        _resolutionStep = 0;
        _actionMessage = string.Empty;
        _actionSucceeded = false;
    }

    private void CloseConflict()
    {
        // Closing is refused while a resolver call is pending, so the panel stays open to show
        // that call's result message.
        if (_actionBusy)
        {
            return;
        }

        _selectedConflict = null;
        _selectedAdvice = null;
        _resolutionStep = 0;
        _actionMessage = string.Empty;
        _actionSucceeded = false;
    }

    private void NextResolutionStep()
    {
        // Moving to a new step clears any stale action message.
        _resolutionStep = Math.Min(_resolutionStep + 1, 2);
        _actionMessage = string.Empty;
    }

    private void PreviousResolutionStep()
    {
        _resolutionStep = Math.Max(_resolutionStep - 1, 0);
        _actionMessage = string.Empty;
    }

    private void SkipToNextConflict()
    {
        // With nothing selected or nothing queued, the panel simply closes.
        if (_selectedConflict is null || _conflicts.Count == 0)
        {
            CloseConflict();
            return;
        }

        var index = _conflicts.FindIndex(
            x => x.OperationId == _selectedConflict.OperationId);

        // A selection missing from the list, or the only conflict, closes the panel instead of
        // reopening the same item.
        if (index < 0 || _conflicts.Count == 1)
        {
            CloseConflict();
            return;
        }

        // Wraps around: with 5 conflicts and the current one at index 4, (4 + 1) % 5 = 0 opens the
        // first.
        var next = _conflicts[(index + 1) % _conflicts.Count];
        OpenConflict(next);
    }

    private async Task RetrySelectedConflictAsync()
    {
        if (_selectedConflict is null || _actionBusy)
        {
            return;
        }

        _actionBusy = true;
        _actionMessage = string.Empty;

        try
        {
            // OperationId identifies the queue item to the resolver; the result carries a success
            // flag and a user-facing message.
            var result = await ConflictResolver.RetryAsync(
                _selectedConflict.OperationId);

            _actionSucceeded = result.Success;
            _actionMessage = result.Message;

            await JS.InvokeVoidAsync(
                result.Success
                    ? "mirelinToast.success"
                    : "mirelinToast.error",
                result.Message,
                result.Success ? "Queued" : "Unable to retry",
                "sync");

            // On failure, the item stays open with its message; after a successful reload, the
            // panel closes if the item has left NeedsReview.
            if (result.Success)
            {
                await LoadConflictsAsync();
            }
        }
        finally
        {
            // Cleared even if the resolver or the toast call throws, so the panel is never left
            // locked.
            _actionBusy = false;
        }
    }

    private async Task DiscardSelectedConflictAsync()
    {
        if (_selectedConflict is null || _actionBusy)
        {
            return;
        }

        // Uses the browser's confirm dialog; cancelling returns before any state changes.
        var confirmed = await JS.InvokeAsync<bool>(
            "confirm",
            "Discard this rejected local Sale? Its unacknowledged local Stock and Customer effects will be reversed. Server data will not be deleted.");

        if (!confirmed)
        {
            return;
        }

        _actionBusy = true;
        _actionMessage = string.Empty;

        try
        {
            var result = await ConflictResolver.DiscardAsync(
                _selectedConflict.OperationId);

            _actionSucceeded = result.Success;
            _actionMessage = result.Message;

            await JS.InvokeVoidAsync(
                result.Success
                    ? "mirelinToast.success"
                    : "mirelinToast.error",
                result.Message,
                result.Success ? "Conflict resolved" : "Discard blocked",
                "sync");

            if (result.Success)
            {
                // Same reload-and-reselect behaviour as retry.
                await LoadConflictsAsync();
            }
        }
        finally
        {
            _actionBusy = false;
        }
    }

    /// <summary>
    /// Label precedence: a non-blank DisplayLabel, then resolved customer/supplier/product names,
    /// then the first non-blank fallback field, then the friendly module name.
    /// </summary>
    private string GetConflictRecordLabel(SyncQueueItem item)
    {
        if (string.IsNullOrWhiteSpace(item.PayloadJson))
        {
            return FriendlyModuleName(item.Module);
        }

        try
        {
            using var doc = JsonDocument.Parse(item.PayloadJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("DisplayLabel", out var displayLabelEl))
            {
                var displayLabel = displayLabelEl.ToString();
                if (!string.IsNullOrWhiteSpace(displayLabel))
                {
                    return displayLabel;
                }
            }

            var parts = new List<string>();

            // A name is added only when the id parses as an Int32 and exists in the lookup;
            // unknown ids are silently skipped.
            if (root.TryGetProperty("CustomerId", out var customerIdEl) &&
                customerIdEl.TryGetInt32(out var customerId) &&
                _customerNames.TryGetValue(customerId, out var customerName))
            {
                parts.Add(customerName);
            }

            if (root.TryGetProperty("SupplierId", out var supplierIdEl) &&
                supplierIdEl.TryGetInt32(out var supplierId) &&
                _supplierNames.TryGetValue(supplierId, out var supplierName))
            {
                parts.Add(supplierName);
            }

            if (root.TryGetProperty("Details", out var details) &&
                details.ValueKind == JsonValueKind.Array)
            {
                var productNames = new List<string>();
                foreach (var detail in details.EnumerateArray())
                {
                    if (detail.TryGetProperty("ProductId", out var productIdEl) &&
                        productIdEl.TryGetInt32(out var productId) &&
                        _productNames.TryGetValue(productId, out var productName))
                    {
                        productNames.Add(productName);
                    }
                }

                if (productNames.Count > 0)
                {
                    // Example: five resolved products give "(A, B, C +2 more)".
                    var shown = productNames.Take(3).ToList();
                    var moreSuffix = productNames.Count > shown.Count
                        ? $" +{productNames.Count - shown.Count} more"
                        : string.Empty;
                    parts.Add($"({string.Join(", ", shown)}{moreSuffix})");
                }
            }

            if (parts.Count > 0)
            {
                // Example: a customer and two products give "Cust - (A, B)".
                return string.Join(" - ", parts);
            }

            // Payload exists but carries none of the foreign keys we know how
            // to resolve (missing or malformed schema). Fall back to whatever
            // human-readable name-ish field the payload does have, so the card
            // stays informative rather than going blank.
            foreach (var propertyName in new[]
            {
                "StoreName", "Name", "CategoryName", "BrandName", "UnitName",
                "Title", "Code", "LocalId", "LocalKey",
            })
            {
                if (root.TryGetProperty(propertyName, out var fallbackEl))
                {
                    var fallbackValue = fallbackEl.ToString();
                    if (!string.IsNullOrWhiteSpace(fallbackValue))
                    {
                        return fallbackValue;
                    }
                }
            }
        }
        catch
        {
            // Fall back to the module name when payload parsing fails.
        }

        return FriendlyModuleName(item.Module);
    }

    private static string FriendlyModuleName(string module)
    {
        // Only these three codes are renamed; any other module code is shown as is.
        return module switch
        {
            "CustomerAccount" => "Customer Payment",
            "SupplierAccount" => "Supplier Payment",
            "POS" => "POS Sale",
            _ => module,
        };
    }

    /// <summary>
    /// URL precedence: account owner routes, then LocalId routes, then ServerId/LocalKey routes,
    /// then the module list page; null means no destination.
    /// </summary>
    private string? GetConflictNavigationUrl(SyncQueueItem item)
    {
        if (string.IsNullOrWhiteSpace(item.PayloadJson))
        {
            return DefaultModuleUrl(item.Module);
        }

        try
        {
            using var doc = JsonDocument.Parse(item.PayloadJson);
            var root = doc.RootElement;

            // Accounting screens don't have a per-payment editor route; the
            // best we can do is open the owner's statement/ledger list.
            if (item.Module == "CustomerAccount" &&
                root.TryGetProperty("CustomerId", out var customerIdEl) &&
                customerIdEl.TryGetInt32(out var customerId) &&
                customerId > 0)
            {
                // Ids of zero or below do not produce an owner route.
                return $"/customer/account/{customerId}";
            }

            if (item.Module == "SupplierAccount" &&
                root.TryGetProperty("SupplierId", out var supplierIdEl) &&
                supplierIdEl.TryGetInt32(out var supplierId) &&
                supplierId > 0)
            {
                return $"/supplier/account/{supplierId}";
            }

            // These helpers match names case-insensitively, unlike the exact-case TryGetProperty
            // checks above; LocalKey stands in for ServerId when ServerId is absent or not an
            // Int32.
            var localId = TryGetStringProperty(root, "LocalId");
            var localKey = TryGetIntProperty(root, "LocalKey");
            var serverId = TryGetIntProperty(root, "ServerId") ?? localKey;

            // Once LocalId is present, the switch result is returned as is, so a module outside
            // this list yields null here rather than falling through to the ServerId or default
            // routes.
            if (!string.IsNullOrWhiteSpace(localId))
            {
                return item.Module switch
                {
                    "Product" => $"/products/edit/{localId}",
                    "Expense" => $"/expense/edit/{localId}",
                    "Purchase" => $"/purchase/edit/{localId}",
                    "PurchaseReturn" => $"/purchase-return/edit/{localId}",
                    "Sale" => $"/sale/edit/{localId}",
                    "POS" => $"/sales/detail/{localId}",
                    "SaleReturn" => $"/sale-return/edit/{localId}",
                    "Quotation" => $"/quotation/edit/{localId}",
                    "DeliveryNote" => $"/delivery-note/edit/{localId}",
                    _ => null,
                };
            }

            // A ServerId of 0 is treated as absent.
            if (serverId.HasValue && serverId.Value != 0)
            {
                return item.Module switch
                {
                    "Category" => $"/category/edit/{serverId.Value}",
                    "Brand" => $"/brand/edit/{serverId.Value}",
                    "Unit" => $"/unit/edit/{serverId.Value}",
                    "Customer" => $"/customer/edit/{serverId.Value}",
                    "Supplier" => $"/supplier/edit/{serverId.Value}",
                    "Store" => $"/store/edit/{serverId.Value}",
                    "Warehouse" => $"/warehouse/edit/{serverId.Value}",
                    _ => null,
                };
            }
        }
        catch
        {
            // Fall back to the module list when payload parsing fails (missing
            // or malformed payload schema).
        }

        return DefaultModuleUrl(item.Module);
    }

    private static string? TryGetStringProperty(
        JsonElement root,
        string propertyName)
    {
        // EnumerateObject throws if the root is not a JSON object; callers catch that. The first
        // case-insensitive name match decides the result.
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(
                property.Name,
                propertyName,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A non-string value such as a numeric LocalId of 12 returns null rather than "12".
            return property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString()
                : null;
        }

        return null;
    }

    private static int? TryGetIntProperty(
        JsonElement root,
        string propertyName)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(
                property.Name,
                propertyName,
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Unlike the string helper, a matching name with a non-number or out-of-range value is
            // skipped and scanning continues, so a later differently-cased duplicate can still
            // supply the value; numeric strings such as "12" are not accepted.
            if (property.Value.ValueKind == JsonValueKind.Number &&
                property.Value.TryGetInt32(out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static string? DefaultModuleUrl(string module)
    {
        // Unknown modules map to null, which leaves no destination for the card.
        return module switch
        {
            "Customer" => "/customers",
            "CustomerAccount" => "/customers",
            "Supplier" => "/suppliers",
            "SupplierAccount" => "/suppliers",
            "Product" => "/products",
            "Category" => "/categories",
            "Brand" => "/brands",
            "Unit" => "/units",
            "Store" => "/stores",
            "Warehouse" => "/warehouses",
            "ExpenseCategory" => "/expense-categories",
            "Expense" => "/expenses",
            "Sale" => "/sales",
            "POS" => "/sales",
            "SaleReturn" => "/sale-returns",
            "Quotation" => "/quotations",
            "DeliveryNote" => "/delivery-notes",
            "Purchase" => "/purchase",
            "PurchaseReturn" => "/purchase-returns",
            _ => null,
        };
    }

    private void NavigateToConflict(string url)
    {
        // Null or blank URLs from the helpers above are ignored, so nothing navigates.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        Navigation.NavigateTo(url);
    }

    private static string GetStepIcon(
        string state,
        string fallbackIcon)
    {
        // Pending and any unrecognized state use the caller's fallback icon.
        return state switch
        {
            "completed" => "ti-circle-check-filled",
            "error" => "ti-alert-circle-filled",
            "running" => "ti-refresh",
            _ => fallbackIcon
        };
    }

    private static string GetStepBadgeClass(string state)
    {
        // Any state other than these three gets the neutral secondary styling.
        return state switch
        {
            "completed" => "bg-success-subtle text-success",
            "error" => "bg-danger-subtle text-danger",
            "running" => "bg-primary-subtle text-primary",
            _ => "bg-secondary-subtle text-secondary"
        };
    }

    private static string GetStepStateText(string state)
    {
        // Any unrecognized state, including the "pending" that EffectiveStepState returns, reads
        // as Pending.
        return state switch
        {
            "completed" => "Done",
            "error" => "Failed",
            "running" => "Running",
            _ => "Pending"
        };
    }
}
