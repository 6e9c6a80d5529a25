/*
 * Deletes a locally stored sale, taking one of two paths depending on what the sync queue holds
 * for it. If the sale's matching queue item is an unattempted Create, the sale is removed
 * outright. Its recorded stock and customer effects are reversed against the local balances, and
 * the sale, its detail rows and the queue item are deleted in one transaction. If no Pending or
 * NeedsReview item matches and the sale carries a server identity and version, the sale is instead
 * flagged deleted, compensating pending deltas and effect rows are written, and a Delete item is
 * queued. The remaining blocking states return a failure message and change nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;

namespace Mirelin.Maui.Services.Sale;

/// <summary>
/// All database work goes through the connection from LocalDatabase; the class keeps no other state
/// between calls.
/// </summary>
public sealed class SaleDeleteLocalService
{
    private readonly LocalDatabase _localDatabase;

    public SaleDeleteLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Returns a SaleSaveResult rather than throwing: Fail with a user-facing message for every
    /// blocking state or transaction error, Ok with the local id and "Delete" on success.
    /// </summary>
    public async Task<SaleSaveResult> DeleteAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return SaleSaveResult.Fail("Invalid Sale.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Rows already flagged IsDeletedLocally are excluded, so a sale deleted through the queued
        // path is reported as not found on a later call.
        var sale = await db.Table<LocalSale>()
            .Where(x => x.LocalId == localId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (sale is null)
        {
            return SaleSaveResult.Fail("Sale was not found locally.");
        }

        var details = await db.Table<LocalSaleDetail>()
            .Where(x => x.SaleLocalId == sale.LocalId)
            .ToListAsync();

        // Every Sale queue item is loaded oldest first; this same list is later handed to
        // HasLaterDependentSaleAsync, which relies on CreatedAtUtc for ordering.
        var queues = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Sale")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        SyncQueueItem? existingQueue = null;
        // Finds the oldest Pending or NeedsReview item whose payload LocalId matches this sale
        // ordinally; items whose JSON cannot be deserialized are skipped by the empty catch.
        foreach (var queue in queues)
        {
            if (queue.Status != "Pending" &&
                queue.Status != "NeedsReview")
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<SalePendingPayload>(queue.PayloadJson);
                if (payload is null || !string.Equals(payload.LocalId, sale.LocalId, StringComparison.Ordinal))
                {
                    continue;
                }

                existingQueue = queue;
                break;
            }
            catch
            {
            }
        }

        if (existingQueue is not null)
        {
            if (string.Equals(
                    existingQueue.Status,
                    "NeedsReview",
                    StringComparison.Ordinal))
            {
                return SaleSaveResult.Fail(
                    "This Sale has a synchronization conflict. Resolve synchronization before deleting it.");
            }

            // A nonzero AttemptCount means a send has already been tried, so the server may
            // already hold the operation and removing it locally is refused.
            if (existingQueue.AttemptCount > 0)
            {
                return SaleSaveResult.Fail(
                    "This Sale has already attempted synchronization. Synchronize it first before deleting.");
            }

            // An unsent Create can be undone entirely on the device, provided nothing later
            // depends on it and no effect has been acknowledged.
            if (string.Equals(existingQueue.OperationType, "Create", StringComparison.Ordinal))
            {
                // Refuses when a newer queued Sale operation for the same customer exists.
                if (await HasLaterDependentSaleAsync(queues, existingQueue, sale.CustomerId))
                {
                    return SaleSaveResult.Fail(
                        "A later offline Sale for this Customer depends on this Sale. Synchronize first before deleting.");
                }

                // Acknowledged effect rows block the hard delete, so only unacknowledged effects
                // are ever reversed below.
                var acknowledgedStockEffect = await db.Table<LocalSaleStockEffect>()
                    .Where(x => x.SaleLocalId == sale.LocalId && x.IsAcknowledged)
                    .CountAsync() > 0;
                var acknowledgedCustomerEffect = await db.Table<LocalSaleCustomerEffect>()
                    .Where(x => x.SaleLocalId == sale.LocalId && x.IsAcknowledged)
                    .CountAsync() > 0;
                if (acknowledgedStockEffect || acknowledgedCustomerEffect)
                {
                    return SaleSaveResult.Fail(
                        "This Sale is awaiting authoritative synchronization. Synchronize before deleting.");
                }

                try
                {
                    // Everything runs in one transaction: if ReverseUnsentCreateEffects throws
                    // because a balance row is missing, the detail, sale and queue deletions are
                    // rolled back too and the catch reports failure.
                    await db.RunInTransactionAsync(connection =>
                    {
                        ReverseUnsentCreateEffects(connection, sale.LocalId);
                        // Detail rows are removed with raw SQL keyed by SaleLocalId before the
                        // sale row itself is deleted.
                        connection.Execute(
                            "DELETE FROM SaleDetails\r\nWHERE SaleLocalId = ?",
                            sale.LocalId);
                        connection.Delete(sale);
                        connection.Delete(existingQueue);
                    });
                }
                catch
                {
                    return SaleSaveResult.Fail("Unable to delete the offline Sale.");
                }

                return SaleSaveResult.Ok(sale.LocalId, "Delete");
            }

            if (string.Equals(existingQueue.OperationType, "Update", StringComparison.Ordinal))
            {
                return SaleSaveResult.Fail(
                    "This Sale has unsynchronized changes. Synchronize it first before deleting.");
            }

            if (string.Equals(existingQueue.OperationType, "Delete", StringComparison.Ordinal))
            {
                // Already pending delete; no duplicate queue item is created.
                return SaleSaveResult.Ok(sale.LocalId, "Delete");
            }

            return SaleSaveResult.Fail("This Sale has an unsupported pending operation.");
        }

        // Reached only when no Pending or NeedsReview item matches; the queued delete needs a
        // positive ServerId and LastChangedTicks because they become the payload's ServerId and
        // BaseServerVersion.
        if (sale.ServerId is null || sale.ServerId <= 0)
        {
            return SaleSaveResult.Fail("Sale server identity is missing. Synchronize first.");
        }

        if (sale.LastChangedTicks <= 0)
        {
            return SaleSaveResult.Fail("Sale server version is missing. Synchronize first.");
        }

        var existingStockEffects = await db.Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == sale.LocalId)
            .ToListAsync();
        var existingCustomerEffect = await db.Table<LocalSaleCustomerEffect>()
            .Where(x => x.SaleLocalId == sale.LocalId)
            .FirstOrDefaultAsync();
        // Any leftover effect row, acknowledged or not, means an earlier change is still being
        // reconciled, so no new delete effects are layered on top.
        if (existingStockEffects.Count > 0 || existingCustomerEffect is not null)
        {
            return SaleSaveResult.Fail("This Sale still has pending Stock or Customer reconciliation. Synchronize first before deleting.");
        }
        // The bonus is read from products and category rules before the transaction opens, because
        // that lookup uses the async connection.
        var bonusToRevert = await ComputeBonusToRevertAsync(db, details);

        // The delete payload copies the sale header with empty Details and PaymentSplits lists and
        // an EnteredPaidAmount of zero.
        var deletePayload = new SalePendingPayload
        {
            LocalId = sale.LocalId,
            ServerId = sale.ServerId,
            BaseServerVersion = sale.LastChangedTicks,
            SaleDate = sale.SaleDate,
            CustomerId = sale.CustomerId,
            StoreId = sale.StoreId,
            OrderTax = sale.OrderTax,
            Discount = sale.Discount,
            ShippingCost = sale.ShippingCost,
            TotalCost = sale.TotalCost,
            EnteredPaidAmount = 0m,
            PaidAmount = sale.PaidAmount,
            Balance = sale.Balance,
            RequestedPaymentStatus = sale.PaymentStatus,
            PaymentStatus = sale.PaymentStatus,
            PaymentType = sale.PaymentType,
            Status = sale.Status,
            Note = sale.Note,
            IsReturn = sale.IsReturn,
            RefpersonName = sale.RefpersonName,
            Details = new List<SalePendingDetailPayload>(),
            PaymentSplits = new List<SalePendingPaymentSplitPayload>()
        };

        var payloadJson = JsonSerializer.Serialize(deletePayload);

        try
        {
            await db.RunInTransactionAsync(connection =>
            {
                // Stock is returned only for a sale whose Status equals "Completed", compared
                // case-insensitively. Example: two detail lines for product 7 with quantities 2
                // and 3 are grouped to 5, which is added to that store balance's PendingDelta and
                // recorded as an effect with Delta 5.
                if (string.Equals(sale.Status, "Completed", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var product in details.GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(y => y.Quantity)))
                    {
                        AddStockDeleteDelta(connection, product.Key, sale.StoreId, product.Value);
                        connection.InsertOrReplace(new LocalSaleStockEffect
                        {
                            EffectKey = LocalSaleStockEffect.BuildKey(sale.LocalId, product.Key, sale.StoreId),
                            SaleLocalId = sale.LocalId,
                            ProductId = product.Key,
                            StoreId = sale.StoreId,
                            Delta = product.Value,
                            BaseQuantity = product.Value,
                            BaseWasCompleted = true,
                            IsServerBackedBaseline = true,
                            IsAcknowledged = false,
                            UpdatedAtUtc = DateTime.UtcNow
                        });
                    }
                }

                // For any customer other than 1, the full TotalCost becomes a positive balance
                // delta and the bonus is recorded negated. Example: TotalCost 120 and bonus 6 give
                // BalanceDelta 120 and BonusDelta -6. With TotalCost 0 the balance is left alone,
                // but the effect row is still written.
                if (sale.CustomerId != 1)
                {
                    var totalDelta = sale.TotalCost;
                    AddCustomerDeleteDelta(connection, sale.CustomerId, totalDelta);
                    connection.InsertOrReplace(new LocalSaleCustomerEffect
                    {
                        SaleLocalId = sale.LocalId,
                        CustomerId = sale.CustomerId,
                        BalanceDelta = totalDelta,
                        BonusDelta = -bonusToRevert,
                        BaseTotalCost = sale.TotalCost,
                        BasePaidAmount = sale.PaidAmount,
                        BaseBonus = bonusToRevert,
                        IsServerBackedBaseline = true,
                        IsAcknowledged = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    });
                }

                // The row is kept and only flagged, so it stays available for synchronization
                // while being hidden from the lookup above.
                sale.IsDeletedLocally = true;
                connection.Update(sale);

                // Each queued delete gets a fresh GUID formatted as 32 hex digits without hyphens,
                // and starts Pending with no attempts.
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = "Sale",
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
        catch
        {
            return SaleSaveResult.Fail("Unable to delete Sale locally.");
        }

        return SaleSaveResult.Ok(sale.LocalId, "Delete");
    }

    /// <summary>
    /// Must run inside the caller's transaction, because it throws on a missing balance and relies
    /// on rollback. Each stock effect's Delta is subtracted from the matching store balance.
    /// Example: PendingDelta -4 minus Delta -4 gives 0. Each effect row is deleted after its
    /// reversal.
    /// </summary>
    internal static void ReverseUnsentCreateEffects(SQLiteConnection connection, string saleLocalId)
    {
        var stockEffects = connection.Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == saleLocalId)
            .ToList();
        foreach (var effect in stockEffects)
        {
            var balanceKey = LocalStockBalance.BuildKey(effect.ProductId, "Store", effect.StoreId);
            var balance = connection.Find<LocalStockBalance>(balanceKey);
            // A missing balance is tolerated only when the effect's Delta is zero, since then
            // there is nothing to subtract.
            if (balance is null)
            {
                if (effect.Delta != 0m)
                {
                    throw new InvalidOperationException("Local Stock effect is missing its Stock balance.");
                }
            }
            else
            {
                balance.PendingDelta -= effect.Delta;
                connection.Update(balance);
            }

            connection.Delete(effect);
        }

        // Only the first customer effect row for the sale is read and reversed.
        var customerEffect = connection.Table<LocalSaleCustomerEffect>()
            .FirstOrDefault(x => x.SaleLocalId == saleLocalId);
        if (customerEffect is null)
        {
            return;
        }

        // Customer 1 and zero deltas never touched a balance, so only the effect row is deleted
        // for them.
        if (customerEffect.CustomerId != 1 &&
            customerEffect.BalanceDelta != 0m)
        {
            var balance = connection.Find<LocalCustomerBalance>(customerEffect.CustomerId);
            if (balance is null)
            {
                throw new InvalidOperationException("Local Customer effect is missing its balance.");
            }

            balance.PendingDelta -= customerEffect.BalanceDelta;
            connection.Update(balance);
        }

        connection.Delete(customerEffect);
    }

    /// <summary>
    /// Returns true when any strictly newer Pending or NeedsReview Sale item, other than the
    /// current one, carries the same CustomerId, whatever its operation type. Customer 1 never
    /// blocks. Unreadable payloads are ignored, and the scan runs over the in-memory list without
    /// querying.
    /// </summary>
    private static async Task<bool> HasLaterDependentSaleAsync(
        IReadOnlyCollection<SyncQueueItem> queues,
        SyncQueueItem currentQueue,
        int customerId)
    {
        if (customerId == 1)
        {
            return false;
        }

        foreach (var queue in queues)
        {
            if (string.Equals(queue.OperationId, currentQueue.OperationId, StringComparison.Ordinal) ||
                queue.CreatedAtUtc <= currentQueue.CreatedAtUtc ||
                (queue.Status != "Pending" &&
                 queue.Status != "NeedsReview"))
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<SalePendingPayload>(queue.PayloadJson);
                if (payload?.CustomerId == customerId)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        await Task.CompletedTask;
        return false;
    }

    /// <summary>
    /// Example: a detail with Subtotal 200 whose product's category rule has BonusPercent 5
    /// contributes 200 * 0.05 = 10. Details with no matching product or rule, a null or
    /// non-positive percent, or a non-positive subtotal contribute nothing.
    /// </summary>
    private static async Task<decimal> ComputeBonusToRevertAsync(SQLiteAsyncConnection db, IReadOnlyCollection<LocalSaleDetail> details)
    {
        if (details.Count == 0)
        {
            return 0m;
        }

        // Sum of subtotal * bonusPercent / 100 where bonusPercent > 0 and subtotal > 0.
        // Use LocalProducts to resolve server ServerId -> LocalProduct (CategoryId), then LocalCategorySaleRules for BonusPercent.

        var products = await db.Table<LocalProduct>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        // Detail ProductId is matched against product ServerId, not the local key; when several
        // live products share a ServerId, the first one loaded is used.
        var productMap = products
            .Where(x => x.ServerId is not null)
            .GroupBy(x => x.ServerId!.Value)
            .ToDictionary(x => x.Key, x => x.First());

        var rules = await db.Table<LocalCategorySaleRule>().ToListAsync();
        // When several rules exist for one category, the first one loaded wins.
        var ruleMap = rules
            .GroupBy(x => x.CategoryId)
            .ToDictionary(x => x.Key, x => x.First());

        decimal bonus = 0m;
        foreach (var d in details)
        {
            if (!productMap.TryGetValue(d.ProductId, out var localProduct))
            {
                continue;
            }

            if (!ruleMap.TryGetValue(localProduct.CategoryId, out var rule))
            {
                continue;
            }

            var pct = rule.BonusPercent ?? 0m;
            if (pct <= 0m || d.Subtotal <= 0m)
            {
                continue;
            }

            bonus += d.Subtotal * (pct / 100m);
        }

        // Only positive terms are added, so the clamp leaves the sum unchanged.
        return bonus < 0m ? 0m : bonus;
    }

    /// <summary>
    /// Adds the returned quantity to the store balance's PendingDelta; a non-positive quantity is
    /// ignored. A missing balance row is created with ServerQuantity 0, so the pending delta alone
    /// holds the returned stock.
    /// </summary>
    private static void AddStockDeleteDelta(SQLiteConnection connection, int productId, int storeId, decimal quantity)
    {
        if (quantity <= 0m)
        {
            return;
        }

        // The key uses the "Store" location type, matching the key rebuilt in
        // ReverseUnsentCreateEffects, so those reversals find the same row.
        var balanceKey = LocalStockBalance.BuildKey(productId, "Store", storeId);
        var balance = connection.Find<LocalStockBalance>(balanceKey);
        if (balance is null)
        {
            connection.Insert(new LocalStockBalance
            {
                BalanceKey = balanceKey,
                ProductId = productId,
                LocationType = "Store",
                LocationId = storeId,
                ServerQuantity = 0m,
                PendingDelta = quantity,
                LastSyncedAtUtc = DateTime.UtcNow
            });
            return;
        }

        balance.PendingDelta += quantity;
        connection.Update(balance);
    }

    /// <summary>
    /// A missing customer balance is created with ServerBalance 0 and the delta as its
    /// PendingDelta; otherwise the delta is added to the existing PendingDelta.
    /// </summary>
    private static void AddCustomerDeleteDelta(SQLiteConnection connection, int customerId, decimal delta)
    {
        if (customerId == 1 || delta == 0m)
        {
            // Walk-in customer and zero deltas are not mutated.
            return;
        }

        var balance = connection.Find<LocalCustomerBalance>(customerId);
        if (balance is null)
        {
            connection.Insert(new LocalCustomerBalance
            {
                CustomerId = customerId,
                ServerBalance = 0m,
                PendingDelta = delta,
                LastSyncedAtUtc = DateTime.UtcNow
            });
            return;
        }

        balance.PendingDelta += delta;
        connection.Update(balance);
    }
}
