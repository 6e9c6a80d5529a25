using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class CustomerAccountSyncService
{
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public CustomerAccountSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Pulls the Customer's posted rows and refreshes the local ledger cache.
    /// The optimistic rows still pending upload are preserved.
    /// </summary>
    public async Task<bool> PullAsync(int customerId, CancellationToken cancellationToken = default)
    {
        // Returns false in every failure case instead of throwing, so one failed refresh does not
        // abort the push caller's loop.
        if (string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return false;
        }

        var tenantSegment = Uri.EscapeDataString(_authSession.TenantSlug);
        var url = $"api/app/{tenantSegment}/customer-accounts/{customerId}/pull";

        HttpResponseMessage response;
        try
        {
            response = await _apiClient.GetAsync(url, requiresAuth: true, cancellationToken: cancellationToken);
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // The local ledger is left untouched when the server does not answer successfully.
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        var result = await response.Content.ReadFromJsonAsync<CustomerAccountPullResponse>(cancellationToken);
        if (result is null)
        {
            return false;
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Local keys that are still waiting on a server Save. Those rows must
        // never be removed by a pull, otherwise the offline Save would be lost.
        var pending = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "CustomerAccount")
            .ToListAsync();

        // "NeedsReview" items are protected as well, so a rejected entry's optimistic row stays
        // visible until it is resolved.
        var pendingLocalKeys = pending
            .Where(x => x.Status is "Pending" or "NeedsReview")
            .Select(TryReadLocalKey)
            .Where(k => k.HasValue)
            .Select(k => k!.Value)
            .ToHashSet();

        // All deletes and inserts happen in one transaction, so readers never see a half-cleared
        // ledger.
        await db.RunInTransactionAsync(connection =>
        {
            // Drop this Customer's cached ledger rows, except those still
            // pending upload.
            var existing = connection.Table<LocalCustomerAccount>()
                .Where(x => x.CustomerId == customerId)
                .ToList();

            foreach (var row in existing)
            {
                // Pending local keys and server ids share the Id column, so a row is kept whenever
                // its Id matches a pending key.
                if (!pendingLocalKeys.Contains(row.Id))
                {
                    connection.Delete(row);
                }
            }

            foreach (var tx in result.Transactions)
            {
                // A kept pending row that shares the server id is left as it is.
                if (pendingLocalKeys.Contains(tx.ServerId))
                    continue;
                connection.InsertOrReplace(new LocalCustomerAccount
                {
                    Id = tx.ServerId,
                    CustomerId = customerId,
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

            // Refresh the cached due figures on linked local Sales so the
            // in-memory invoice view matches the server.
            var invoices = result.Invoices.ToDictionary(x => x.SaleId, x => x);
            // Sales with no server id were never uploaded, so they cannot match an invoice and are
            // skipped.
            foreach (var sale in connection.Table<LocalSale>().Where(x => x.CustomerId == customerId && x.ServerId != null).ToList())
            {
                // Sales the server did not return keep their cached figures.
                if (!invoices.TryGetValue(sale.ServerId!.Value, out var inv))
                {
                    continue;
                }

                sale.PaidAmount = inv.Paid;
                sale.Balance = inv.Balance;
                sale.PaymentStatus = inv.Status;
                connection.Update(sale);
            }

            // Keep the cached customer's bonus balance fresh.
            var cachedCustomer = connection.Table<LocalCustomer>()
                .Where(x => x.ServerId == customerId)
                .FirstOrDefault();
            // The bonus balance is written only when the customer is already cached; no new
            // customer row is created.
            if (cachedCustomer is not null)
            {
                cachedCustomer.BonusBalance = result.Customer.BonusBalance;
                connection.Update(cachedCustomer);
            }
        });

        return true;
    }

    /// <summary>
    /// Best-effort read of the optimistic row's local key from its queue payload.
    /// </summary>
    private static int? TryReadLocalKey(SyncQueueItem item)
    {
        try
        {
            // A partial parse reads only LocalKey, so a payload that fails full deserialization
            // can still protect its row.
            using var document = JsonDocument.Parse(item.PayloadJson);
            if (document.RootElement.TryGetProperty("LocalKey", out var key) && key.TryGetInt32(out var value))
            {
                return value;
            }
        }
        catch
        {
            // Ignore unreadable payloads; they are handled by the push service.
        }

        return null;
    }
}
