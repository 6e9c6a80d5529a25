/*
 * Uploads queued customer changes to the tenant's reference-sync endpoint and folds each
 * acknowledgement back into the local SQLite store. PushPendingAsync reads Pending Customer queue
 * entries oldest first, checks each payload and operation type, posts it, and branches on the HTTP
 * status. Success runs the matching Apply*AckAsync, conflicts and rejections move the entry to
 * NeedsReview, and auth or connection failures end the run early. A Create acknowledgement rekeys
 * the customer from its local key to the server id. Inside one transaction it also rewrites that
 * id in balances, sale documents and other modules' queued payloads, so later pushes refer to the
 * server id.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class CustomerPushService
{
    /// <summary>
    /// Module value that selects this service's queue entries; RemapCustomerQueuePayloads also uses
    /// it to skip them.
    /// </summary>
    private const string ModuleName = "Customer";
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public CustomerPushService(LocalDatabase localDatabase, ApiClient apiClient, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Handles entries one at a time and returns the counts reached so far. An entry that gets a
    /// success status with an unusable body, or a server error, keeps Pending status with LastError
    /// set and is retried on the next run.
    /// </summary>
    public async Task<CustomerPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Checked before touching the database, since the tenant slug is part of every request
        // URL.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return CustomerPushResult.Fail("Authenticated session is required.");

        var db = await _localDatabase.GetConnectionAsync();
        var pending = await db.Table<SyncQueueItem>()
            .Where(x =>
                x.Module == ModuleName
                && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();
        var pushed = 0;
        var needsReview = 0;

        foreach (var queueItem in pending)
        {
            // Cancellation between entries reaches the caller as an OperationCanceledException,
            // not as a result.
            cancellationToken.ThrowIfCancellationRequested();

            CustomerPendingPayload? localPayload;
            // Malformed JSON is treated like a missing payload. A LocalKey of 0 is also rejected,
            // since it cannot name a local customer row.
            try { localPayload = JsonSerializer.Deserialize<CustomerPendingPayload>(queueItem.PayloadJson); }
            catch { localPayload = null; }

            if (localPayload is null || localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Customer payload.");
                needsReview++;
                continue;
            }

            // Trimmed so surrounding spaces do not matter. A null, or a value such as "update",
            // fails the check below because the pattern comparison is case-sensitive.
            var operationType = queueItem.OperationType?.Trim();
            if (operationType is not "Create" and not "Update" and not "Delete")
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid Customer operation type.");
                needsReview++;
                continue;
            }

            var request = new CustomerPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new CustomerPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    Source = localPayload.Source,
                    Name = localPayload.Name,
                    IDNumber = localPayload.IDNumber,
                    Email = localPayload.Email,
                    PhoneNumber = localPayload.PhoneNumber,
                    OpeningBalance = localPayload.OpeningBalance,
                    DOB = localPayload.DOB,
                    Country = localPayload.Country,
                    City = localPayload.City,
                    Address = localPayload.Address
                }
            };

            // Escaped so a slug with reserved characters stays a single path segment.
            var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
            var url = $"api/app/{tenantSlug}/sync/reference/customers/push";

            try
            {
                // Attempt bookkeeping is saved before the request, so the attempt is recorded even
                // if the call then throws.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;
                await db.UpdateAsync(queueItem);

                using var response = await _apiClient.PostJsonAsync(url, request, true, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var result = await ApiClient.ReadJsonOrNullAsync<CustomerPushResponse>(response, cancellationToken);
                    // A server id of 0 or less cannot be used for rekeying, so the entry stays
                    // Pending with this error instead of being acknowledged.
                    if (result is null || !result.Success || !result.ServerId.HasValue || result.ServerId.Value <= 0)
                    {
                        queueItem.LastError = "Invalid Customer push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    if (operationType == "Create")
                    {
                        await ApplyCreateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            result.ServerId.Value,
                            result.ChangedTicks);
                    }
                    else if (operationType == "Update")
                    {
                        await ApplyUpdateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            result.ServerId.Value,
                            result.ChangedTicks);
                    }
                    else
                    {
                        await ApplyDeleteAckAsync(db, queueItem, localPayload);
                    }

                    pushed++;
                    continue;
                }

                // Authorization failures stop the whole run and this entry stays Pending. For a
                // Delete, the customer is also made visible again, since it will not be removed
                // yet.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    if (operationType == "Delete")
                        await RestoreDeletedAsync(db, localPayload.LocalKey);
                    var message = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "Authentication expired. Please login again."
                        : "You do not have permission to synchronize this Customer.";
                    queueItem.LastError = message;
                    await db.UpdateAsync(queueItem);
                    return CustomerPushResult.Fail(message, pushed, needsReview);
                }

                var error = await ReadErrorAsync(response, cancellationToken);
                // On a conflict the local row takes the server's version when one is reported, so
                // a later edit starts from it. The entry then waits for review.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    if (error?.ServerVersion is > 0)
                        await RebaseLocalVersionAsync(db, localPayload.LocalKey, error.ServerVersion.Value);

                    if (operationType == "Delete")
                        await RestoreDeletedAsync(db, localPayload.LocalKey);

                    await MarkNeedsReviewAsync(db, queueItem,
                        error?.Message ?? "Customer was changed on server.");
                    needsReview++;
                    continue;
                }

                // BadRequest and NotFound are treated as final rejections and are not retried.
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                        await RestoreDeletedAsync(db, localPayload.LocalKey);

                    await MarkNeedsReviewAsync(db, queueItem,
                        error?.Message ?? $"Customer rejected ({(int)response.StatusCode}).");
                    needsReview++;
                    continue;
                }

                // Any other status, such as a 5xx, keeps the entry Pending so it is retried on the
                // next run.
                queueItem.LastError = error?.Message ?? $"Server error ({(int)response.StatusCode}).";
                await db.UpdateAsync(queueItem);
                continue;
            }
            catch (HttpRequestException)
            {
                // Connection failures end the run; entries after this one are not attempted.
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);
                return CustomerPushResult.Fail("Unable to connect to server.", pushed, needsReview);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the caller's token is not cancelled, so this is taken as an
                // HTTP timeout. When the token was cancelled, the exception propagates.
                queueItem.LastError = "Customer synchronization timed out.";
                await db.UpdateAsync(queueItem);
                return CustomerPushResult.Fail("Customer synchronization timed out.", pushed, needsReview);
            }
        }

        return CustomerPushResult.Ok(pushed, needsReview);
    }

    /// <summary>
    /// Moves the customer from its local key to the server id. Example: LocalKey 7, server id 42,
    /// no row 42 exists: row 7 is deleted and reinserted as 42. If row 42 already exists, row 7's
    /// fields are copied onto it and row 7 is dropped; ticks keep the larger value (server 500, ack
    /// 300 keeps 500). All references are then rewritten from 7 to 42 and the queue entry is
    /// removed, in one transaction, so a failure leaves everything unchanged.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CustomerPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var oldKey = payload.LocalKey;
            var localRow = connection.Find<LocalCustomer>(oldKey);
            var serverRow = connection.Find<LocalCustomer>(serverId);
            // Rekeying happens only when the keys differ and a row still exists under the local
            // key.
            if (oldKey != serverId && localRow is not null)
            {
                if (serverRow is null)
                {
                    connection.Delete<LocalCustomer>(oldKey);
                    localRow.ServerId = serverId;
                    localRow.LastChangedTicks = changedTicks;
                    localRow.IsDeletedLocally = false;
                    connection.Insert(localRow);
                }
                else
                {
                    CopyCustomerFields(localRow, serverRow);
                    serverRow.LastChangedTicks = Math.Max(serverRow.LastChangedTicks, changedTicks);
                    serverRow.IsDeletedLocally = false;
                    connection.Update(serverRow);
                    connection.Delete<LocalCustomer>(oldKey);
                }
            }
            else if (serverRow is not null)
            {
                // With equal keys, or no local row, only an existing server row has its ticks and
                // deleted flag refreshed.
                serverRow.LastChangedTicks = Math.Max(serverRow.LastChangedTicks, changedTicks);
                serverRow.IsDeletedLocally = false;
                connection.Update(serverRow);
            }

            // References are rewritten even when no customer row moved. With equal keys these
            // updates match rows but change nothing.
            RemapCustomerBalance(connection, oldKey, serverId);
            connection.Execute("UPDATE Sales SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            connection.Execute("UPDATE Quotations SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            connection.Execute("UPDATE DeliveryNotes SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            connection.Execute("UPDATE SaleReturns SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            connection.Execute("UPDATE SaleCustomerEffects SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            connection.Execute("UPDATE SaleReturnCustomerEffects SET CustomerId = ? WHERE CustomerId = ?", serverId, oldKey);
            // Pending payloads of other modules still carry the old key and would otherwise be
            // pushed with it.
            RemapCustomerQueuePayloads(connection, oldKey, serverId);
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Looks the row up by LocalKey first and falls back to the server id. The acknowledged ticks
    /// overwrite the stored ones. If no row is found, the queue entry is still removed.
    /// </summary>
    private static async Task ApplyUpdateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CustomerPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var row = connection.Find<LocalCustomer>(payload.LocalKey)
                      ?? connection.Find<LocalCustomer>(serverId);
            if (row is not null)
            {
                row.LastChangedTicks = changedTicks;
                row.IsDeletedLocally = false;
                connection.Update(row);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Removes the customer row and its balance row by LocalKey outright, together with the queue
    /// entry, in one transaction.
    /// </summary>
    private static async Task ApplyDeleteAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CustomerPendingPayload payload)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var row = connection.Find<LocalCustomer>(payload.LocalKey);
            if (row is not null)
                connection.Delete(row);
            var balance = connection.Find<LocalCustomerBalance>(payload.LocalKey);
            if (balance is not null)
                connection.Delete(balance);
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Moves a balance row to the server id, or merges it into an existing one: pending deltas add
    /// (15 and 10 give 25) and the later LastSyncedAtUtc wins. Does nothing when the keys match or
    /// no local balance exists.
    /// </summary>
    private static void RemapCustomerBalance(
        SQLite.SQLiteConnection connection,
        int oldKey,
        int serverId)
    {
        if (oldKey == serverId)
            return;

        var local = connection.Find<LocalCustomerBalance>(oldKey);
        if (local is null)
            return;

        var server = connection.Find<LocalCustomerBalance>(serverId);
        if (server is null)
        {
            // Delete, then reinsert, because the key itself changes.
            connection.Delete(local);
            local.CustomerId = serverId;
            connection.Insert(local);
            return;
        }

        server.PendingDelta += local.PendingDelta;
        server.LastSyncedAtUtc = local.LastSyncedAtUtc > server.LastSyncedAtUtc
            ? local.LastSyncedAtUtc
            : server.LastSyncedAtUtc;
        connection.Update(server);
        connection.Delete(local);
    }

    /// <summary>
    /// Runs inside the create acknowledgement's transaction on the synchronous connection. Scans
    /// Pending and NeedsReview entries of the known document modules and rewrites any CustomerId
    /// equal to oldKey. Entries of any other module pass through the switch untouched.
    /// </summary>
    private static void RemapCustomerQueuePayloads(
        SQLite.SQLiteConnection connection,
        int oldKey,
        int serverId)
    {
        var queue = connection.Table<SyncQueueItem>()
            .Where(x => x.Status == "Pending" || x.Status == "NeedsReview")
            .ToList();
        foreach (var item in queue)
        {
            // Customer entries hold customer payloads, not references to a customer, so they are
            // skipped.
            if (string.Equals(item.Module, ModuleName, StringComparison.Ordinal))
                continue;

            try
            {
                switch (item.Module)
                {
                    case "Sale":
                        var sale = JsonSerializer.Deserialize<SalePendingPayload>(item.PayloadJson);
                        // Here continue moves to the next queue item and skips the update.
                        if (sale is null || sale.CustomerId != oldKey)
                            continue;
                        sale.CustomerId = serverId;
                        item.PayloadJson = JsonSerializer.Serialize(sale);
                        connection.Update(item);
                        break;
                    case "POS":
                        var pos = JsonSerializer.Deserialize<PosPendingPayload>(item.PayloadJson);
                        if (pos is null || pos.CustomerId != oldKey)
                            continue;
                        pos.CustomerId = serverId;
                        item.PayloadJson = JsonSerializer.Serialize(pos);
                        connection.Update(item);
                        break;
                    case "Quotation":
                        var quotation = JsonSerializer.Deserialize<QuotationPendingPayload>(item.PayloadJson);
                        if (quotation is null || quotation.CustomerId != oldKey)
                            continue;
                        quotation.CustomerId = serverId;
                        item.PayloadJson = JsonSerializer.Serialize(quotation);
                        connection.Update(item);
                        break;
                    case "DeliveryNote":
                        var delivery = JsonSerializer.Deserialize<DeliveryNotePendingPayload>(item.PayloadJson);
                        if (delivery is null || delivery.CustomerId != oldKey)
                            continue;
                        delivery.CustomerId = serverId;
                        item.PayloadJson = JsonSerializer.Serialize(delivery);
                        connection.Update(item);
                        break;
                    case "SaleReturn":
                        var saleReturn = JsonSerializer.Deserialize<SaleReturnPendingPayload>(item.PayloadJson);
                        if (saleReturn is null || saleReturn.CustomerId != oldKey)
                            continue;
                        saleReturn.CustomerId = serverId;
                        item.PayloadJson = JsonSerializer.Serialize(saleReturn);
                        connection.Update(item);
                        break;
                }
            }
            catch
            {
                // Keep unrelated/invalid queue rows intact.
            }
        }
    }

    /// <summary>
    /// Copies descriptive and audit fields only. The key, LastChangedTicks and IsDeletedLocally are
    /// left for the caller to set.
    /// </summary>
    private static void CopyCustomerFields(LocalCustomer source, LocalCustomer target)
    {
        target.Name = source.Name;
        target.IDNumber = source.IDNumber;
        target.Email = source.Email;
        target.PhoneNumber = source.PhoneNumber;
        target.OpeningBalance = source.OpeningBalance;
        target.DOB = source.DOB;
        target.Country = source.Country;
        target.City = source.City;
        target.Address = source.Address;
        target.BonusBalance = source.BonusBalance;
        target.AddedDateTime = source.AddedDateTime;
        target.UpdatedDateTime = source.UpdatedDateTime;
        target.AddedById = source.AddedById;
        target.AddedByName = source.AddedByName;
    }

    /// <summary>
    /// Matches the row whose ServerId equals the given key and clears its deleted flag. A missing
    /// row, or one that is already visible, is left alone.
    /// </summary>
    private static async Task RestoreDeletedAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        var row = await db.Table<LocalCustomer>().Where(x => x.ServerId == localKey).FirstOrDefaultAsync();
        if (row is null || !row.IsDeletedLocally)
            return;
        row.IsDeletedLocally = false;
        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Sets the row's LastChangedTicks to the version the server reported, so it matches the
    /// server's copy.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        var row = await db.Table<LocalCustomer>().Where(x => x.ServerId == localKey).FirstOrDefaultAsync();
        if (row is null)
            return;

        row.LastChangedTicks = serverVersion;
        await db.UpdateAsync(row);
    }

    /// <summary>
    /// NeedsReview entries drop out of the Pending query, so they are not retried until their
    /// status changes.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLite.SQLiteAsyncConnection db, SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;
        await db.UpdateAsync(item);
    }

    /// <summary>
    /// A body that is empty or not the expected JSON yields null, and callers then fall back to
    /// their own messages.
    /// </summary>
    private static async Task<SyncErrorResponse?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<SyncErrorResponse>(cancellationToken);
        }
        catch
        {
            return null;
        }
    }
}
