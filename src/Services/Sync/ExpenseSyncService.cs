/*
 * Pulls expense changes from the server in pages, starting from a stored cursor, and writes them
 * into the local SQLite store. IncrementalSyncRunner drives the paging and calls ApplyPageAsync
 * for each page. The cursor is saved only after the whole run succeeds. Each page is applied in
 * one transaction: expenses are inserted or replaced, and deleted ids remove their local rows.
 * Expenses that still have a Pending or NeedsReview queue entry are left untouched, so unsent
 * local edits are not overwritten.
 */
using System.Globalization;
using System.Linq;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class ExpenseSyncService
{
    private const string CursorName = "Expenses";
    private const string ModuleName = "Expense";

    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public ExpenseSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Any exception returns a failed result, and in that case the cursor row is not written.
    /// </summary>
    public async Task<ExpenseSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return ExpenseSyncResult.Fail("Authenticated session is required.");
        }

        try
        {
            var db = await _localDatabase.GetConnectionAsync().ConfigureAwait(false);
            var cursor = await db.Table<SyncCursor>()
                .Where(x => x.EntityName == CursorName)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            // A missing or unparsable cursor leaves cursorTicks at 0, so the pull begins from
            // zero.
            _ = long.TryParse(cursor?.CursorValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursorTicks);
            var path = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/expenses/pull";

            var result = await IncrementalSyncRunner.RunAsync<ExpenseSyncResponse>(
                _apiClient,
                path,
                cursorTicks,
                (page, _) => ApplyPageAsync(db, page),
                cancellationToken,
                "records").ConfigureAwait(false);

            if (!result.Success)
            {
                return ExpenseSyncResult.Fail(result.Message ?? "Expense synchronization failed.");
            }

            // The saved cursor is the runner's final value and replaces any earlier row with the
            // same EntityName.
            await db.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = CursorName,
                CursorValue = result.Cursor.ToString(CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            }).ConfigureAwait(false);

            return ExpenseSyncResult.Ok(result.Count);
        }
        catch (HttpRequestException)
        {
            return ExpenseSyncResult.Fail("Unable to connect to server.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ExpenseSyncResult.Fail("Expense synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return ExpenseSyncResult.Fail("Expense synchronization was cancelled.");
        }
        catch
        {
            return ExpenseSyncResult.Fail("Expense synchronization failed.");
        }
    }

    /// <summary>
    /// Returns the number of expenses in the page, including any skipped because they are
    /// protected.
    /// </summary>
    private static async Task<int> ApplyPageAsync(
        SQLite.SQLiteAsyncConnection db,
        ExpenseSyncResponse page)
    {
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync()
            .ConfigureAwait(false);

        // Collects the LocalIds that still have unsent queue entries. For example, a Pending
        // update for LocalId "a" keeps the server's version of "a" from replacing it and keeps its
        // deletion from removing it. Payloads that cannot be read are skipped without error.
        var protectedLocalIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var queue in queueItems.Where(x => x.Status is "Pending" or "NeedsReview"))
        {
            try
            {
                var payload = System.Text.Json.JsonSerializer.Deserialize<ExpensePendingPayload>(queue.PayloadJson);
                if (!string.IsNullOrWhiteSpace(payload?.LocalId))
                {
                    protectedLocalIds.Add(payload.LocalId);
                }
            }
            catch
            {
            }
        }

        // A non-positive id stops the page with an exception before anything is written.
        if (page.Expenses.Any(x => x.Id <= 0))
        {
            throw new InvalidOperationException("Invalid Expense ID.");
        }

        // Looks up existing local rows by server id for both the changed and the deleted ids, in
        // one map keyed by server id.
        var existingMap = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalExpense>(
                db,
                CursorName,
                page.Expenses.Select(x => x.Id).Concat(page.DeletedExpenseIds),
                x => x.ServerId)
            .ConfigureAwait(false);

        var rows = page.Expenses
            .Select(item => (Item: item, Existing: existingMap.GetValueOrDefault(item.Id)))
            .ToList();

        var deleted = page.DeletedExpenseIds
            .Distinct()
            .Select(id => existingMap.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<LocalExpense>()
            .ToList();

        await db.RunInTransactionAsync(connection =>
        {
            foreach (var row in rows)
            {
                var item = row.Item;
                var existing = row.Existing;
                if (existing is not null && protectedLocalIds.Contains(existing.LocalId))
                {
                    continue;
                }

                var paymentSplitsJson = System.Text.Json.JsonSerializer.Serialize(item.PaymentSplits.Select(x => new ExpensePaymentSplitEditModel
                {
                    PaymentMethodName = x.PaymentMethodName,
                    Amount = x.Amount,
                    BankAccountId = x.BankAccountId
                }).ToList());

                // Each row is fully replaced with server values and IsDeletedLocally is reset. A
                // row that is already known keeps its LocalId, and a new one gets a fresh
                // 32-character hex GUID.
                connection.InsertOrReplace(new LocalExpense
                {
                    LocalId = existing?.LocalId ?? Guid.NewGuid().ToString("N"),
                    ServerId = item.Id,
                    ExpenseTitle = item.ExpenseTitle,
                    Amount = item.Amount,
                    ExpenseDate = item.ExpenseDate,
                    ExpCategoryId = item.ExpCategoryId,
                    StoreId = item.StoreId,
                    PaymentMethod = item.PaymentMethod,
                    BankId = item.BankId,
                    Description = item.Description,
                    ReferenceNumber = item.ReferenceNumber,
                    PaymentSplitsJson = paymentSplitsJson,
                    AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime,
                    AddedById = item.AddedById,
                    AddedByName = item.AddedByName,
                    IsDeletedLocally = false,
                    LastChangedTicks = item.ChangedTicks
                });
            }

            // Only deleted ids that have a local row reach this loop, and duplicates were removed
            // beforehand.
            foreach (var existing in deleted)
            {
                if (!protectedLocalIds.Contains(existing.LocalId))
                {
                    connection.Delete(existing);
                }
            }
        }).ConfigureAwait(false);

        return page.Expenses.Count;
    }
}

/// <summary>
/// ExpenseCount is the number of records the runner reports, and a failure leaves it at 0.
/// </summary>
public sealed class ExpenseSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ExpenseCount { get; init; }

    public static ExpenseSyncResult Ok(int expenseCount) => new()
    {
        Success = true,
        ExpenseCount = expenseCount,
        Message = "Expenses synchronized successfully."
    };

    public static ExpenseSyncResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
