/*
 * Deletes a locally stored sale return, choosing a path by whether it still has an outstanding
 * sync queue entry. If its Create entry is pending and has never been attempted, the return is
 * erased outright: its stock and customer effects are reversed and removed, and its details, row
 * and queue entry are deleted in one transaction. Otherwise the return must be server-backed, and
 * it is soft-deleted. Its stock and balance impact is reversed as new pending deltas, the source
 * sale is unflagged, and a Delete operation is queued. Validation and transaction failures come
 * back as a failed SaleReturnSaveResult.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;

namespace Mirelin.Maui.Services.SaleReturn;

public sealed class SaleReturnDeleteLocalService
{
    private readonly LocalDatabase _localDatabase;

    public SaleReturnDeleteLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// No write happens until the return, its source sale and its queue state have all been
    /// checked.
    /// </summary>
    public async Task<SaleReturnSaveResult> DeleteAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return SaleReturnSaveResult.Fail("Invalid Sale Return.");

        var db = await _localDatabase.GetConnectionAsync();

        // Rows already flagged deleted are excluded, so deleting a soft-deleted return again fails
        // as not found.
        var saleReturn = await db.Table<LocalSaleReturn>()
            .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (saleReturn is null)
            return SaleReturnSaveResult.Fail("Sale Return was not found locally.");

        // Details are read before any transaction; on the soft-delete path they supply the
        // per-product quantities to restore.
        var details = await db.Table<LocalSaleReturnDetail>()
            .Where(x => x.SaleReturnLocalId == saleReturn.LocalId)
            .ToListAsync();

        var sourceSale = await db.Table<LocalSale>()
            .Where(x => x.LocalId == saleReturn.SaleLocalId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (sourceSale is null)
            return SaleReturnSaveResult.Fail("Original Sale was not found locally.");

        // Items are scanned oldest first, and the first Pending or NeedsReview item whose payload
        // names this return is taken as its outstanding operation.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "SaleReturn")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        SyncQueueItem? existingQueue = null;

        foreach (var queue in queueItems)
        {
            if (queue.Status != "Pending" && queue.Status != "NeedsReview")
                continue;

            try
            {
                var payload = JsonSerializer.Deserialize<SaleReturnPendingPayload>(queue.PayloadJson);

                if (payload is null || !string.Equals(payload.LocalId, saleReturn.LocalId, StringComparison.Ordinal))
                    continue;

                existingQueue = queue;
                break;
            }
            catch
            {
                // Ignore unrelated invalid payload.
            }
        }

        if (existingQueue is not null)
        {
            // A queued operation that is in conflict or has already been attempted blocks the
            // local delete until synchronization settles it.
            if (string.Equals(existingQueue.Status, "NeedsReview", StringComparison.Ordinal))
                return SaleReturnSaveResult.Fail("This Sale Return has a synchronization conflict. Synchronize before deleting.");

            if (existingQueue.AttemptCount > 0)
                return SaleReturnSaveResult.Fail("This Sale Return has already attempted synchronization. Synchronize it before deleting.");

            // An untried Create is undone locally as if the return had never been saved.
            if (string.Equals(existingQueue.OperationType, "Create", StringComparison.Ordinal))
            {
                // If any stock or customer effect of this return is flagged acknowledged, the
                // local undo is refused.
                var acknowledgedStock = await db.Table<LocalSaleReturnStockEffect>()
                    .Where(x => x.SaleReturnLocalId == saleReturn.LocalId && x.IsAcknowledged)
                    .CountAsync() > 0;

                var acknowledgedCustomer = await db.Table<LocalSaleReturnCustomerEffect>()
                    .Where(x => x.SaleReturnLocalId == saleReturn.LocalId && x.IsAcknowledged)
                    .CountAsync() > 0;

                if (acknowledgedStock || acknowledgedCustomer)
                    return SaleReturnSaveResult.Fail("Sale Return is awaiting authoritative synchronization.");

                try
                {
                    // All reversals and deletes share one transaction. An exception from
                    // ReverseUnsentCreateEffects rolls everything back, and its message becomes
                    // the failure result.
                    await db.RunInTransactionAsync(connection =>
                    {
                        ReverseUnsentCreateEffects(connection, saleReturn.LocalId);

                        connection.Execute(
                            """
                            DELETE FROM SaleReturnDetails
                            WHERE SaleReturnLocalId = ?
                            """,
                            saleReturn.LocalId);

                        sourceSale.IsReturn = false;
                        connection.Update(sourceSale);
                        connection.Delete(saleReturn);
                        connection.Delete(existingQueue);
                    });
                }
                catch (Exception ex)
                {
                    return SaleReturnSaveResult.Fail(ex.Message);
                }

                return SaleReturnSaveResult.Ok(saleReturn.LocalId, "Delete");
            }

            // A pending Update blocks deletion, while an already pending Delete reports success
            // without queuing another.
            if (string.Equals(existingQueue.OperationType, "Update", StringComparison.Ordinal))
                return SaleReturnSaveResult.Fail("This Sale Return has unsynchronized changes. Synchronize it before deleting.");

            if (string.Equals(existingQueue.OperationType, "Delete", StringComparison.Ordinal))
                return SaleReturnSaveResult.Ok(saleReturn.LocalId, "Delete");

            return SaleReturnSaveResult.Fail("Unsupported pending Sale Return operation.");
        }

        // With no outstanding queue entry the return is treated as server-backed, so it needs the
        // server id and the version that the payload sends as BaseServerVersion.
        if (saleReturn.ServerId is null || saleReturn.ServerId.Value <= 0)
            return SaleReturnSaveResult.Fail("Sale Return server identity is missing. Synchronize first.");

        if (saleReturn.LastChangedTicks <= 0)
            return SaleReturnSaveResult.Fail("Sale Return server version is missing. Synchronize first.");

        var stockEffects = await db.Table<LocalSaleReturnStockEffect>()
            .Where(x => x.SaleReturnLocalId == saleReturn.LocalId)
            .ToListAsync();

        var customerEffect = await db.Table<LocalSaleReturnCustomerEffect>()
            .Where(x => x.SaleReturnLocalId == saleReturn.LocalId)
            .FirstOrDefaultAsync();

        // Any effect row still present blocks deletion; the transaction below writes fresh effect
        // rows for this return.
        if (stockEffects.Count > 0 || customerEffect is not null)
            return SaleReturnSaveResult.Fail("Sale Return still has pending Stock or Customer reconciliation. Synchronize before deleting.");

        // The Delete payload copies the header as stored locally and has an empty detail list. It
        // is serialized before the transaction opens.
        var deletePayload = new SaleReturnPendingPayload
        {
            LocalId = saleReturn.LocalId,
            ServerId = saleReturn.ServerId,
            BaseServerVersion = saleReturn.LastChangedTicks,
            SaleLocalId = saleReturn.SaleLocalId,
            SaleId = saleReturn.SaleId,
            ReturnDate = saleReturn.ReturnDate,
            CustomerId = saleReturn.CustomerId,
            StoreId = saleReturn.StoreId,
            ReturnTax = saleReturn.ReturnTax,
            TotalDiscount = saleReturn.TotalDiscount,
            ShippingCost = saleReturn.ShippingCost,
            TotalRefund = saleReturn.TotalRefund,
            PaidAmount = saleReturn.PaidAmount,
            RefundBalance = saleReturn.RefundBalance,
            Status = saleReturn.Status,
            PaymentStatus = saleReturn.PaymentStatus,
            PaymentType = saleReturn.PaymentType,
            ReturnReason = saleReturn.ReturnReason,
            Notes = saleReturn.Notes,
            Details = new List<SaleReturnPendingDetailPayload>()
        };

        var payloadJson = JsonSerializer.Serialize(deletePayload);

        try
        {
            await db.RunInTransactionAsync(connection =>
            {
                // Quantities are summed per product, so one product on several lines gets a single
                // delta: lines of 2 and 3 units give -5.
                var quantityByProduct = details
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity));

                foreach (var item in quantityByProduct)
                {
                    if (item.Value <= 0)
                        continue;

                    // Deleting a Return restores the previously imported server-backed Stock baseline.
                    AddStockDeleteDelta(connection, item.Key, saleReturn.StoreId, -item.Value);

                    // The row is keyed by return, product and store, so InsertOrReplace overwrites
                    // any row with the same key instead of adding a second one.
                    connection.InsertOrReplace(new LocalSaleReturnStockEffect
                    {
                        EffectKey = LocalSaleReturnStockEffect.BuildKey(saleReturn.LocalId, item.Key, saleReturn.StoreId),
                        SaleReturnLocalId = saleReturn.LocalId,
                        ProductId = item.Key,
                        StoreId = saleReturn.StoreId,
                        Delta = -item.Value,
                        BaseQuantity = item.Value,
                        IsServerBackedBaseline = true,
                        IsAcknowledged = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    });
                }

                // Only account-credit refunds are reversed on the customer balance: a refund of 40
                // on AccountCredit writes a delta of -40.
                var balanceImpact = CalculateBalanceImpact(saleReturn);

                if (balanceImpact != 0)
                {
                    AddCustomerDeleteDelta(connection, saleReturn.CustomerId, -balanceImpact);

                    connection.InsertOrReplace(new LocalSaleReturnCustomerEffect
                    {
                        SaleReturnLocalId = saleReturn.LocalId,
                        CustomerId = saleReturn.CustomerId,
                        BalanceDelta = -balanceImpact,
                        BaseBalanceImpact = balanceImpact,
                        IsServerBackedBaseline = true,
                        IsAcknowledged = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    });
                }

                sourceSale.IsReturn = false;
                connection.Update(sourceSale);

                // The return row is kept but flagged deleted, which hides it from the lookup at
                // the top of DeleteAsync.
                saleReturn.IsDeletedLocally = true;
                connection.Update(saleReturn);

                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = "SaleReturn",
                    OperationType = "Delete",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    LastError = null,
                    LastAttemptAtUtc = null,
                    CreatedAtUtc = DateTime.UtcNow
                });
            });
        }
        catch (Exception ex)
        {
            return SaleReturnSaveResult.Fail(ex.Message);
        }

        return SaleReturnSaveResult.Ok(saleReturn.LocalId, "Delete");
    }

    /// <summary>
    /// Undoes what a local Create applied. Each stock effect's delta is subtracted from the
    /// matching store balance's pending delta and the effect row is deleted, and the single
    /// customer effect is handled the same way. A missing balance is an error only when there is a
    /// nonzero delta to undo, and the exception rolls back the caller's transaction.
    /// </summary>
    private static void ReverseUnsentCreateEffects(SQLite.SQLiteConnection connection, string saleReturnLocalId)
    {
        var stockEffects = connection.Table<LocalSaleReturnStockEffect>()
            .Where(x => x.SaleReturnLocalId == saleReturnLocalId)
            .ToList();

        foreach (var stockEffect in stockEffects)
        {
            // The key is product, the literal "Store" kind and store id, the same form
            // AddStockDeleteDelta uses.
            var balanceKey = LocalStockBalance.BuildKey(
                stockEffect.ProductId,
                "Store",
                stockEffect.StoreId);

            var balance = connection.Find<LocalStockBalance>(balanceKey);

            if (balance is null)
            {
                if (stockEffect.Delta != 0)
                    throw new InvalidOperationException("Local Sale Return Stock balance is missing.");
            }
            else
            {
                balance.PendingDelta -= stockEffect.Delta;
                connection.Update(balance);
            }

            connection.Delete(stockEffect);
        }

        var customerEffect = connection.Table<LocalSaleReturnCustomerEffect>()
            .FirstOrDefault(x => x.SaleReturnLocalId == saleReturnLocalId);

        if (customerEffect is not null)
        {
            // For customer id 1 or a zero delta no balance is adjusted, but the effect row is
            // still deleted.
            if (customerEffect.CustomerId != 1 && customerEffect.BalanceDelta != 0)
            {
                var customerBalance = connection.Find<LocalCustomerBalance>(customerEffect.CustomerId)
                    ?? throw new InvalidOperationException("Local Sale Return Customer balance is missing.");

                customerBalance.PendingDelta -= customerEffect.BalanceDelta;
                connection.Update(customerBalance);
            }

            connection.Delete(customerEffect);
        }
    }

    /// <summary>
    /// Adds the change to the store balance's pending delta, never to its server quantity, after
    /// checking that the projected quantity stays non-negative. Server 3, pending 1 and delta -5
    /// gives -1, which throws and undoes the transaction.
    /// </summary>
    private static void AddStockDeleteDelta(
        SQLite.SQLiteConnection connection,
        int productId,
        int storeId,
        decimal delta)
    {
        if (delta == 0)
            return;

        var key = LocalStockBalance.BuildKey(
            productId,
            "Store",
            storeId);

        var balance = connection.Find<LocalStockBalance>(key)
            ?? throw new InvalidOperationException($"Local Stock snapshot is missing for Product #{productId}.");

        if (balance.ServerQuantity + balance.PendingDelta + delta < 0)
        {
            throw new InvalidOperationException(
                $"Deleting this Sale Return would make local Stock negative for Product #{productId}.");
        }

        balance.PendingDelta += delta;
        connection.Update(balance);
    }

    /// <summary>
    /// Only a positive refund paid as AccountCredit to a customer other than id 1 counts; every
    /// other case returns zero, so no customer effect is written.
    /// </summary>
    private static decimal CalculateBalanceImpact(LocalSaleReturn saleReturn)
    {
        if (saleReturn.CustomerId == 1 || saleReturn.TotalRefund <= 0)
            return 0;

        if (string.Equals(saleReturn.PaymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase))
            return saleReturn.TotalRefund;

        return 0;
    }

    /// <summary>
    /// Mirrors the stock path by adjusting only the pending delta. Customer id 1 and zero deltas
    /// are ignored, and a missing snapshot throws, rolling back the transaction.
    /// </summary>
    private static void AddCustomerDeleteDelta(
        SQLite.SQLiteConnection connection,
        int customerId,
        decimal delta)
    {
        if (customerId == 1 || delta == 0)
            return;

        var balance = connection.Find<LocalCustomerBalance>(customerId)
            ?? throw new InvalidOperationException("Local Customer balance snapshot is missing.");

        balance.PendingDelta += delta;
        connection.Update(balance);
    }
}
