/*
 * Refreshes one supplier's account data from the server and replaces the local copy, while keeping
 * rows that still have unsent changes in the sync queue. The queue is read first to collect the
 * local keys of Pending and NeedsReview items. Then, in one SQLite transaction, stale local
 * transactions are removed, server transactions are written, and purchase order payment figures
 * are updated from the server's bills. Returns false when the tenant is missing, the request fails
 * or times out, or the status is not a success.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SupplierAccountSyncService
{
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public SupplierAccountSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<bool> PullAsync(int supplierId, CancellationToken cancellationToken = default)
    {
        // Only the tenant is checked here. An authorization failure from the server shows up as a
        // non-success status and a false result.
        if (string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return false;

        var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
        var url = $"api/app/{tenantSlug}/supplier-accounts/{supplierId}/pull";
        HttpResponseMessage response;
        try
        {
            response = await _apiClient.GetAsync(url, requiresAuth: true, cancellationToken);
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        if (!response.IsSuccessStatusCode)
            return false;

        var result = await response.Content.ReadFromJsonAsync<SupplierAccountPullResponse>(cancellationToken: cancellationToken);
        if (result == null)
            return false;

        var db = await _localDatabase.GetConnectionAsync();
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "SupplierAccount")
            .ToListAsync();
        // NeedsReview keys are protected too, so a parked item keeps its local row. A queue row
        // whose payload has no integer LocalKey adds nothing to the set.
        var pendingLocalKeys = queueItems
            .Where(x => x.Status is "Pending" or "NeedsReview")
            .Select(TryReadLocalKey)
            .Where(k => k.HasValue)
            .Select(k => k!.Value)
            .ToHashSet();

        await db.RunInTransactionAsync(connection =>
        {
            var localRows = connection.Table<LocalSupplierAccount>()
                .Where(x => x.SupplierId == supplierId)
                .ToList();

            // For example, with local rows 5, 7 and 9 and pending key 7, rows 5 and 9 are deleted
            // and row 7 is kept. A server transaction with ServerId 7 is then skipped, while one
            // with ServerId 12 is inserted.
            foreach (var local in localRows)
            {
                if (!pendingLocalKeys.Contains(local.Id))
                    connection.Delete(local);
            }

            foreach (var tx in result.Transactions)
            {
                // A kept pending row that shares the server id is left as it is.
                if (pendingLocalKeys.Contains(tx.ServerId))
                    continue;
                // InsertOrReplace lets a server row overwrite a local row with the same id that is
                // not in the pending set.
                connection.InsertOrReplace(new LocalSupplierAccount
                {
                    Id = tx.ServerId,
                    SupplierId = supplierId,
                    TransactionType = tx.TransactionType,
                    PaymentType = tx.PaymentType,
                    BankId = tx.BankId,
                    BankName = tx.BankName,
                    Amount = tx.Amount,
                    TransactionDate = tx.TransactionDate,
                    Remarks = tx.Remarks,
                    ReferenceNo = tx.ReferenceNo,
                    AddedByName = tx.AddedByName,
                    IsPendingSync = false,
                    IsPendingDelete = false
                });
            }

            // ToDictionary throws on a repeated PurchaseId, which rolls back the transaction, so
            // nothing from this pull is written.
            var billsByPurchaseId = result.Bills.ToDictionary(x => x.PurchaseId);
            var localPos = connection.Table<LocalPurchaseOrder>()
                .Where(x => x.SupplierId == supplierId && x.ServerId != null)
                .ToList();

            // Purchase orders with no matching bill keep their current figures.
            foreach (var po in localPos)
            {
                if (po.ServerId.HasValue && billsByPurchaseId.TryGetValue(po.ServerId.Value, out var bill))
                {
                    po.PaidAmount = bill.Paid;
                    po.Balance = bill.Balance;
                    po.PaymentStatus = bill.Status;
                    connection.Update(po);
                }
            }
        });

        return true;
    }

    /// <summary>
    /// Returns null for a null or malformed payload, or when LocalKey is missing or not a 32-bit
    /// integer. The property name must match exactly.
    /// </summary>
    private static int? TryReadLocalKey(SyncQueueItem item)
    {
        try
        {
            using var doc = JsonDocument.Parse(item.PayloadJson);
            if (doc.RootElement.TryGetProperty("LocalKey", out var lk) && lk.TryGetInt32(out var key))
                return key;
        }
        catch { }
        return null;
    }
}
