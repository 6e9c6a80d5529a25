/*
 * Pulls supplier, payment method and bank account reference data for the current tenant from the
 * server, in cursor-driven pages, and stores it locally. PullAsync loads a cursor for each tenant
 * and forces a full snapshot while acknowledged supplier effects are waiting. It passes each page
 * to ApplyPageAsync through IncrementalSyncRunner and saves the new cursor only when the runner
 * reports success. ApplyPageAsync inserts or replaces rows and recomputes supplier pending deltas
 * after subtracting acknowledged purchase and purchase-return effects. It deletes those effects
 * and applies server deletions, but skips suppliers with queued local edits. After a full
 * snapshot, ReconcilePaymentMethodsAsync removes local payment methods that the server did not
 * return.
 */
using System.Linq;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class PurchaseReferenceSyncService
{
    /// <summary>
    /// Combined with the normalized tenant slug so that each tenant has its own cursor row; for
    /// example, slug " North-Shop " becomes "PurchaseReferences:north-shop".
    /// </summary>
    private const string CursorName = "PurchaseReferences";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public PurchaseReferenceSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<PurchaseReferenceSyncResult> PullAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return PurchaseReferenceSyncResult.Fail("Authenticated session is required.");
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Trimming and lowercasing make differently cased slugs share one cursor and one URL.
            var tenantSlug = _authSession.TenantSlug.Trim().ToLowerInvariant();
            var cursorName = $"{CursorName}:{tenantSlug}";
            var cursorRow = await db.Table<SyncCursor>().Where(x => x.EntityName == cursorName)
                .FirstOrDefaultAsync();
            // A missing or unparsable cursor leaves cursor at 0, which triggers a full snapshot.
            _ = long.TryParse(cursorRow?.CursorValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var cursor);
            // While acknowledged purchase or purchase-return supplier effects are still waiting,
            // the pull restarts from zero. A full snapshot then returns every supplier, and
            // ApplyPageAsync can fold those effects into fresh balances and delete them.
            if (cursor > 0 &&
                (await db.Table<LocalPurchaseReturnSupplierEffect>()
                    .Where(x => x.IsAcknowledged).CountAsync() > 0 ||
                 await db.Table<LocalPurchaseSupplierEffect>()
                    .Where(x => x.IsAcknowledged).CountAsync() > 0))
                cursor = 0;
            var isFullSnapshot = cursor <= 0;
            // Collects payment method ids across all pages so the reconcile step can compare
            // against the complete server list.
            var snapshotPaymentMethodIds = new HashSet<int>();
            // The indexes hold the running totals of suppliers, payment methods and bank accounts,
            // in that order.
            var counts = new[] { 0, 0, 0 };
            var endpoint =
                $"api/app/{Uri.EscapeDataString(tenantSlug)}/sync/purchase-reference/pull";
            // The callback writes each page to the database and returns the total number of
            // records in the page to the runner.
            var result = await IncrementalSyncRunner
                .RunAsync<PurchaseReferenceSyncResponse>(
                _apiClient, endpoint, cursor, async (page, _) =>
                {
                    counts[0] += page.Suppliers.Count;
                    counts[1] += page.PaymentMethods.Count;
                    counts[2] += page.BankAccounts.Count;
                    if (isFullSnapshot)
                        foreach (var method in page.PaymentMethods)
                            snapshotPaymentMethodIds.Add(method.Id);
                    await ApplyPageAsync(db, page);
                    return page.Suppliers.Count + page.PaymentMethods.Count +
                           page.BankAccounts.Count;
                }, cancellationToken, "suppliers");
            // On failure the cursor is not saved, so the next pull starts again from the old
            // cursor, although pages already written stay in place.
            if (!result.Success)
                return PurchaseReferenceSyncResult.Fail(
                    result.Message ?? "Purchase reference synchronization failed.");
            // Reconciling is only correct after a full snapshot, because an incremental pull
            // returns changes and not the complete set.
            if (isFullSnapshot)
                await ReconcilePaymentMethodsAsync(db, snapshotPaymentMethodIds);
            // Written with the invariant culture so that the parse above reads it back to the same
            // number.
            await db.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = cursorName,
                CursorValue = result.Cursor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });
            return PurchaseReferenceSyncResult.Ok(counts[0], counts[1], counts[2]);
        }
        catch (HttpRequestException)
        {
            return PurchaseReferenceSyncResult.Fail("Unable to connect to server.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return PurchaseReferenceSyncResult.Fail("Purchase reference synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return PurchaseReferenceSyncResult.Fail("Purchase reference synchronization was cancelled.");
        }
        catch
        {
            return PurchaseReferenceSyncResult.Fail("Purchase reference synchronization failed.");
        }
    }

    /// <summary>
    /// Suppliers that have a Pending or NeedsReview supplier queue item are protected, meaning
    /// their local row, balance and acknowledged effects are left alone. A payload that fails to
    /// deserialize is skipped silently, so it protects nothing.
    /// </summary>
    private static async Task ApplyPageAsync(
        SQLite.SQLiteAsyncConnection db,
        PurchaseReferenceSyncResponse p)
    {
        var protectedIds = new HashSet<int>();
        foreach (var item in await db.Table<SyncQueueItem>()
                     .Where(x => x.Module == "Supplier").ToListAsync())
            if (item.Status is "Pending" or "NeedsReview")
                try
                {
                    var payload = JsonSerializer.Deserialize<SupplierPendingPayload>(item.PayloadJson);
                    if (payload != null)
                        protectedIds.Add(payload.LocalKey);
                }
                catch { }

        // Loads the existing balance rows for the suppliers in this page only, keyed by
        // SupplierId.
        var balanceRows = await IncrementalSyncRunner
            .LoadByIntKeysAsync<LocalSupplierBalance>(db, "SupplierBalances", "SupplierId",
                p.Suppliers.Select(x => x.Id), x => x.SupplierId);
        var supplierIds = p.Suppliers.Select(x => x.Id).ToHashSet();
        // Only acknowledged effects for suppliers in this page are used. Effects for other
        // suppliers wait for a page that includes them.
        var acknowledged = (await db.Table<LocalPurchaseReturnSupplierEffect>()
                .Where(x => x.IsAcknowledged).ToListAsync())
            .Where(x => supplierIds.Contains(x.SupplierId)).ToList();
        var acknowledgedPurchases = (await db.Table<LocalPurchaseSupplierEffect>()
                .Where(x => x.IsAcknowledged).ToListAsync())
            .Where(x => supplierIds.Contains(x.SupplierId)).ToList();
        // Sums the acknowledged purchase and return deltas for each supplier, and suppliers with
        // no effects default to 0 further down.
        var acknowledgedTotals = acknowledged.Select(x => (x.SupplierId, x.Delta))
            .Concat(acknowledgedPurchases.Select(x => (x.SupplierId, x.Delta)))
            .GroupBy(x => x.SupplierId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Delta));
        // The pending delta is the local pending delta minus the acknowledged purchase and return
        // effects, since the server balance already includes those. For example, pending 30 with
        // acknowledged 10 gives 20 against the new server balance.
        var balances = p.Suppliers.ToDictionary(x => x.Id,
            x => (balanceRows.GetValueOrDefault(x.Id)?.PendingDelta ?? 0m) -
                 acknowledgedTotals.GetValueOrDefault(x.Id));
        await db.RunInTransactionAsync(c =>
        {
            var now = DateTime.UtcNow;
            foreach (var s in p.Suppliers)
            {
                // Protected suppliers keep their local row and balance, even though a balance was
                // computed for them above.
                if (protectedIds.Contains(s.Id))
                    continue;
                c.InsertOrReplace(new LocalSupplier { ServerId = s.Id, Name = s.Name, Email = s.Email, PhoneNumber = s.PhoneNumber, OpeningBalance = s.OpeningBalance, Country = s.Country, City = s.City, Address = s.Address, BankName = s.BankName, AccountNo = s.AccountNo, AccountName = s.AccountName, AddedDateTime = s.AddedDateTime, UpdatedDateTime = s.UpdatedDateTime, AddedById = s.AddedById, AddedByName = s.AddedByName, LastChangedTicks = s.ChangedTicks, IsDeletedLocally = false });
                // Replaces the whole balance row: the server balance comes from the page and the
                // pending delta is the net value computed above.
                c.InsertOrReplace(new LocalSupplierBalance { SupplierId = s.Id, ServerBalance = s.Balance, PendingDelta = balances[s.Id], LastSyncedAtUtc = now });
            }
            // These effects are deleted once their delta is folded into a balance. Those of
            // protected suppliers are kept and counted again on a later pull.
            foreach (var effect in acknowledged)
                if (!protectedIds.Contains(effect.SupplierId))
                    c.Delete(effect);
            foreach (var effect in acknowledgedPurchases)
                if (!protectedIds.Contains(effect.SupplierId))
                    c.Delete(effect);

            foreach (var y in p.PaymentMethods)
                c.InsertOrReplace(new LocalPaymentMethod { ServerId = y.Id, PaymentMethodName = y.PaymentMethodName, Description = y.Description, IsEnabled = y.IsEnabled, IsSystemDefault = y.IsSystemDefault, AddedDateTime = y.AddedDateTime, UpdatedDateTime = y.UpdatedDateTime, AddedById = y.AddedById, AddedByName = y.AddedByName, LastChangedTicks = y.ChangedTicks });
            foreach (var b in p.BankAccounts)
                c.InsertOrReplace(new LocalBankAccount { ServerId = b.Id, Name = b.Name, BranchName = b.BranchName, AccountNumber = b.AccountNumber, AccountHolderName = b.AccountHolderName, CurrencyId = b.CurrencyId, CreatedAt = b.CreatedAt, UpdatedAt = b.UpdatedAt });
            // A server deletion removes the supplier and its balance row unless the supplier has
            // queued local edits.
            foreach (var id in p.DeletedSupplierIds)
                if (!protectedIds.Contains(id))
                {
                    c.Delete<LocalSupplier>(id);
                    c.Delete<LocalSupplierBalance>(id);
                }

            // Payment methods and bank accounts have no protection, so server deletions are
            // applied as they arrive.
            foreach (var id in p.DeletedPaymentMethodIds) c.Delete<LocalPaymentMethod>(id);
            foreach (var id in p.DeletedBankAccountIds) c.Delete<LocalBankAccount>(id);
        });
    }

    /// <summary>
    /// Deletes every local payment method whose ServerId is not in the snapshot set. If the
    /// snapshot returned none, every local payment method is removed.
    /// </summary>
    private static async Task ReconcilePaymentMethodsAsync(
        SQLite.SQLiteAsyncConnection db,
        HashSet<int> serverIds)
    {
        var local = await db.Table<LocalPaymentMethod>().ToListAsync();
        var localIds = local.Select(x => x.ServerId)
            .Where(x => !serverIds.Contains(x)).ToList();
        if (localIds.Count == 0) return;
        await db.RunInTransactionAsync(c =>
        {
            foreach (var id in localIds)
                c.Delete<LocalPaymentMethod>(id);
        });
    }
}
