/*
 * Keeps a supplier's payable ledger in the local SQLite store. Summaries, bill lists and filtered
 * transaction lists are derived from supplier account rows and purchase orders, while credits,
 * debits, advance payments and deletions are written locally and queued as SyncQueueItem rows for
 * later upload. Every write method takes the single write lock, writes the ledger row, its queue
 * item and any purchase-order paid amounts inside one SQLite transaction, and returns the
 * recomputed balance. Rows created here get negative ids counted down from the smallest existing
 * id, and queue payloads carry that id as LocalKey, which is how a later delete finds the row's
 * own queue item. Credits are spread over open bills oldest first, and the split is stored in the
 * row's remarks after ALLOC:, so deleting the credit can parse it and reverse the same amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Supplier;

/// <summary>
/// Local-first supplier account service. Reads and writes the local SQLite database
/// and queues each change as a sync operation.
/// </summary>
public sealed class SupplierAccountLocalService
{
    /// <summary>
    /// Tags every queue item written here and is the filter FindOwnQueueItemAsync uses, so changing
    /// it would hide items already queued under the old value.
    /// </summary>
    private const string ModuleName = "SupplierAccount";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Allows one writer at a time per instance, and each write method releases it in finally.
    /// Without it, two writes could read the same smallest id and produce the same negative local
    /// key. Reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SupplierAccountLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Computes the header figures from two sources. Balance, TotalPaid and TotalDebits come from
    /// ledger rows not pending delete, and OpenCount and OpenTotal come from non-deleted purchase
    /// orders with a positive Balance. A supplier missing locally still yields a summary with an
    /// empty name and phone. For example, credits of 800 and debits of 200 give a Balance of 600.
    /// </summary>
    public async Task<SupplierAccountSummary> GetSummaryAsync(int supplierId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == supplierId).FirstOrDefaultAsync();
        var txns = await GetActiveRowsAsync(db, supplierId);
        var credit = txns.Where(x => x.TransactionType == "Credit").Sum(x => x.Amount);
        var debit = txns.Where(x => x.TransactionType == "Debit").Sum(x => x.Amount);
        var open = (await BuildBillRowsAsync(db, supplierId)).Where(x => x.Balance > 0).ToList();
        var hasPending = txns.Any(x => x.IsPendingSync || x.IsPendingDelete);
        return new SupplierAccountSummary
        {
            SupplierId = supplierId,
            SupplierName = supplier?.Name ?? string.Empty,
            SupplierEmail = supplier?.Email,
            SupplierPhone = supplier?.PhoneNumber ?? string.Empty,
            Balance = credit - debit,
            OpenCount = open.Count,
            OpenTotal = open.Sum(x => x.Balance),
            TotalPaid = credit,
            TotalDebits = debit,
            HasPendingOperations = hasPending,
        };
    }

    /// <summary>
    /// Scope is trimmed and compared case-insensitively. "open" keeps Balance &gt; 0, "paid" keeps
    /// Balance &lt;= 0, and any other value returns all bills; null is treated as "Open".
    /// </summary>
    public async Task<List<SupplierBillRow>> GetBillsAsync(int supplierId, string scope = "Open")
    {
        var db = await _localDatabase.GetConnectionAsync();
        var rows = await BuildBillRowsAsync(db, supplierId);
        scope = (scope ?? "Open").Trim().ToLowerInvariant();
        if (scope == "open")
        {
            rows = rows.Where(x => x.Balance > 0).ToList();
        }
        else if (scope == "paid")
        {
            rows = rows.Where(x => x.Balance <= 0).ToList();
        }
        // Sorts newest first. Ties on date fall back to the higher PurchaseId, so local-only bills
        // (PurchaseId 0) come after synced ones on the same date.
        return rows.OrderByDescending(x => x.PurchaseDate).ThenByDescending(x => x.PurchaseId).ToList();
    }

    /// <summary>
    /// Filters active ledger rows in memory. Both date bounds cover whole days: from starts at that
    /// day's midnight, and to runs up to but not including the next midnight, so a to value at
    /// 15:00 still includes the whole day. type must match TransactionType exactly, including case.
    /// </summary>
    public async Task<List<SupplierTransactionRow>> GetTransactionsAsync(int supplierId, DateTime? from = null, DateTime? to = null, string? type = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var txns = await GetActiveRowsAsync(db, supplierId);
        if (from is not null) txns = txns.Where(x => x.TransactionDate >= from.Value.Date).ToList();
        if (to is not null) txns = txns.Where(x => x.TransactionDate < to.Value.Date.AddDays(1)).ToList();
        if (!string.IsNullOrWhiteSpace(type)) txns = txns.Where(x => x.TransactionType == type).ToList();
        // Sorts newest first with ties broken by the higher Id. Because local rows have negative
        // ids, a server row sorts above a local row with the same timestamp.
        return txns.OrderByDescending(x => x.TransactionDate).ThenByDescending(x => x.Id).Select(x => new SupplierTransactionRow
        {
            LocalId = x.Id,
            TransactionDate = x.TransactionDate,
            TransactionType = x.TransactionType,
            PaymentType = x.PaymentType,
            BankName = x.BankName,
            Amount = x.Amount,
            ReferenceNo = x.ReferenceNo,
            AddedByName = x.AddedByName,
            Remarks = x.Remarks,
            IsPendingSync = x.IsPendingSync,
            IsPendingDelete = x.IsPendingDelete,
        }).ToList();
    }

    /// <summary>
    /// Both public entry points share AddTransactionAsync and differ only in the direction string,
    /// which decides bill allocation, the default remarks and the queued operation type.
    /// </summary>
    public Task<SupplierAccountFormResult> AddCreditAsync(int supplierId, List<SupplierAccountPaymentSplitModel> splits, string? remarks)
        => AddTransactionAsync(supplierId, "Credit", splits, remarks);

    public Task<SupplierAccountFormResult> AddDebitAsync(int supplierId, List<SupplierAccountPaymentSplitModel> splits, string? remarks)
        => AddTransactionAsync(supplierId, "Debit", splits, remarks);

    /// <summary>
    /// Records a plain credit without touching any bill. Validation happens before the lock, the
    /// supplier must exist locally, and one AddAdvancePayment queue item is written with the row in
    /// the same SQLite transaction.
    /// </summary>
    public async Task<SupplierAccountFormResult> AddAdvancePaymentAsync(int supplierId, decimal amount, string paymentType, string? remarks)
    {
        if (amount <= 0) return SupplierAccountFormResult.Fail("Amount is required.");
        if (string.IsNullOrWhiteSpace(paymentType)) return SupplierAccountFormResult.Fail("Payment Type is required.");

        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == supplierId).FirstOrDefaultAsync();
            if (supplier is null) return SupplierAccountFormResult.Fail("Supplier not found.");
            var existing = await db.Table<LocalSupplierAccount>().ToListAsync();
            // Counts down below every existing id and never goes above -1: ids 5, -2 and 9 give
            // -3, while an empty table or only positive ids give -1. Negative ids mark rows
            // created on this device.
            int localKey = Math.Min(existing.Count == 0 ? 0 : existing.Min(x => x.Id), 0) - 1;
            var record = new LocalSupplierAccount
            {
                Id = localKey,
                SupplierId = supplierId,
                TransactionType = "Credit",
                PaymentType = paymentType,
                Amount = amount,
                TransactionDate = DateTime.Now,
                Remarks = remarks,
                AddedByName = CurrentUserDisplayName(),
                IsPendingSync = true,
            };
            // The payload's LocalKey is the negative row id, which FindOwnQueueItemAsync matches
            // when the row is later deleted.
            var pendingPayload = new SupplierAccountPendingPayload
            {
                LocalKey = localKey,
                SupplierId = supplierId,
                SupplierName = supplier.Name,
                Amount = amount,
                PaymentType = paymentType,
                Remarks = remarks,
                DisplayLabel = $"{supplier.Name} - Advance payment {FormatMoney(amount)}",
            };
            await db.RunInTransactionAsync(connection =>
            {
                connection.Insert(record);
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "AddAdvancePayment",
                    PayloadJson = JsonSerializer.Serialize(pendingPayload),
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow,
                });
            });
            // The balance is read after the transaction has committed, so it includes the new row.
            return SupplierAccountFormResult.Ok(await ComputeAccountSummaryBalanceAsync(db, supplierId));
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Validates all splits before taking the lock, then resolves the joined payment type and bank
    /// and builds one ledger row for the summed amount. For credits it also applies that amount to
    /// open bills, and the row, its queue item and the bill updates commit together.
    /// </summary>
    private async Task<SupplierAccountFormResult> AddTransactionAsync(int supplierId, string direction, List<SupplierAccountPaymentSplitModel> splits, string? remarks)
    {
        // Splits with zero or negative amounts are dropped, not rejected. A null list behaves like
        // an empty one and fails the next check.
        var cleaned = (splits ?? new List<SupplierAccountPaymentSplitModel>()).Where(s => s.Amount > 0).ToList();
        if (!cleaned.Any()) return SupplierAccountFormResult.Fail("Please enter a valid amount.");
        // Groups by trimmed method name, ignoring case. A blank name fails, and so do "Cash" and "
        // cash " appearing together.
        if (cleaned.GroupBy(s => (s.PaymentMethodName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(g => string.IsNullOrWhiteSpace(g.Key) || g.Count() > 1))
        {
            return SupplierAccountFormResult.Fail("Select each payment method only once.");
        }
        foreach (var split in cleaned)
        {
            // A Bank Transfer split needs a BankAccountId greater than zero; null, zero and
            // negative values all fail.
            if (string.Equals(split.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase)
                && split.BankAccountId is not > 0)
            {
                return SupplierAccountFormResult.Fail("Please select a Bank Account for the Bank Transfer amount.");
            }
        }
        decimal totalAmount = cleaned.Sum(s => s.Amount);

        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == supplierId).FirstOrDefaultAsync();
            if (supplier is null) return SupplierAccountFormResult.Fail("Supplier not found.");

            // paymentTypeJoined looks like "Cash, Bank Transfer", while bankId and bankName come
            // from the first Bank Transfer split only.
            var (paymentTypeJoined, bankId, bankName) = await ResolveSplitMetaAsync(db, cleaned);
            // Split details are kept as JSON in the row's remarks, and only the Bank Transfer
            // entry gets the resolved bank name.
            string splitsJson = JsonSerializer.Serialize(cleaned.Select(s => new
            {
                paymentMethodName = s.PaymentMethodName,
                amount = s.Amount,
                bankAccountId = s.BankAccountId,
                bankAccountName = string.Equals(s.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase) ? bankName : null,
                bankReferenceNo = s.BankReferenceNo,
                note = s.Note,
            }));

            var existing = await db.Table<LocalSupplierAccount>().ToListAsync();
            int localKey = Math.Min(existing.Count == 0 ? 0 : existing.Min(x => x.Id), 0) - 1;

            Dictionary<int, decimal>? allocation = null;
            // Blank remarks get a default per direction. This text is sent in the payload and also
            // ends the stored remarks.
            string serverRemarks = string.IsNullOrWhiteSpace(remarks)
                ? (direction == "Credit" ? "SUPPLIER PAYMENT" : "Manual supplier debit")
                : remarks!;

            var record = new LocalSupplierAccount
            {
                Id = localKey,
                SupplierId = supplierId,
                TransactionType = direction,
                PaymentType = paymentTypeJoined,
                BankId = bankId,
                BankName = bankName,
                Amount = totalAmount,
                TransactionDate = DateTime.Now,
                AddedByName = CurrentUserDisplayName(),
                IsPendingSync = true,
            };
            // Credits pay the oldest open bills first, skipping bills with PurchaseId 0. Example:
            // 500 against PO-11 owing 300 and PO-12 owing 150 gives PO-11: 300, PO-12: 150 and
            // ADV: 50, with ReferenceNo "PO-11,PO-12,ADV".
            if (direction == "Credit")
            {
                var openBills = (await BuildBillRowsAsync(db, supplierId))
                    .Where(x => x.Balance > 0 && x.PurchaseId > 0)
                    .OrderBy(x => x.PurchaseDate).ThenBy(x => x.PurchaseId).ToList();
                decimal remaining = totalAmount;
                var alloc = new Dictionary<string, decimal>();
                foreach (var row in openBills)
                {
                    if (remaining <= 0) break;
                    decimal owing = Math.Min(row.Balance, remaining);
                    if (owing <= 0) continue;
                    alloc[$"PO-{row.PurchaseId}"] = owing;
                    remaining -= owing;
                }
                // Whatever no bill absorbs becomes an advance, so a credit with no open bills gets
                // only ADV.
                if (remaining > 0) alloc["ADV"] = remaining;

                record.ReferenceNo = string.Join(",", alloc.Keys);
                // The ALLOC: JSON must come first and be followed by " | ", because
                // ParseAllocations reads from ALLOC: up to the first '|' when the credit is
                // deleted.
                record.Remarks = $"ALLOC:{JsonSerializer.Serialize(alloc)} | SPLITS:{splitsJson} | {serverRemarks}";
                // Only PO- keys become purchase ids for the local bill update, so the ADV part
                // changes no bill.
                allocation = alloc.Where(kv => kv.Key.StartsWith("PO-", StringComparison.OrdinalIgnoreCase)).ToDictionary(
                    kv => int.Parse(kv.Key.Substring(3)), kv => kv.Value);
            }
            else
            {
                // Debits apply to no bill and carry the fixed reference DEBIT.
                record.ReferenceNo = "DEBIT";
                record.Remarks = $"SPLITS:{splitsJson} | {serverRemarks}";
            }

            var pendingPayload = new SupplierAccountPendingPayload
            {
                LocalKey = localKey,
                SupplierId = supplierId,
                SupplierName = supplier.Name,
                Amount = totalAmount,
                PaymentType = paymentTypeJoined,
                BankId = bankId,
                Remarks = serverRemarks,
                Splits = cleaned.Select(s => new SupplierAccountPendingSplitPayload
                {
                    PaymentMethodName = s.PaymentMethodName,
                    Amount = s.Amount,
                    BankAccountId = s.BankAccountId,
                    TransactionRefNo = s.BankReferenceNo,
                    Note = s.Note,
                }).ToList(),
                DisplayLabel = $"{supplier.Name} - {direction} {FormatMoney(totalAmount)}",
            };

            // Runs as one SQLite transaction: if any insert or bill update throws, none of the
            // three changes remain.
            await db.RunInTransactionAsync(connection =>
            {
                connection.Insert(record);
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = direction == "Credit" ? "AddCredit" : "AddDebit",
                    PayloadJson = JsonSerializer.Serialize(pendingPayload),
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow,
                });
                // Adds each allocated amount to its purchase order's paid amount (direction +1).
                if (allocation is not null && allocation.Count > 0)
                    ApplyAllocationLocally(connection, allocation, +1);
            });
            return SupplierAccountFormResult.Ok(await ComputeAccountSummaryBalanceAsync(db, supplierId));
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Deleting is refused while the row's own queue item is in conflict or has already been
    /// attempted. A row never sent (negative id and a queue item with zero attempts) is removed
    /// outright together with its queue item. Any other row is flagged pending delete, and a
    /// DeleteTransaction item is queued. In both cases a credit first has its bill allocations
    /// reversed.
    /// </summary>
    public async Task<SupplierAccountFormResult> DeleteTransactionAsync(int localId, bool revertToAdvance)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var record = await db.Table<LocalSupplierAccount>().Where(x => x.Id == localId).FirstOrDefaultAsync();
            if (record is null) return SupplierAccountFormResult.Fail("Transaction not found.");
            // A row already pending delete returns success without changes, so a repeated call
            // queues nothing more.
            if (record.IsPendingDelete) return SupplierAccountFormResult.Ok();
            var ownQueue = await FindOwnQueueItemAsync(db, localId);
            if (ownQueue?.Status == "NeedsReview")
            {
                return SupplierAccountFormResult.Fail("This transaction has a sync conflict. Resolve synchronization before deleting it.");
            }
            if (ownQueue is not null && ownQueue.Status == "Pending" && ownQueue.AttemptCount > 0)
            {
                return SupplierAccountFormResult.Fail("This transaction has a previously attempted sync. Synchronize it first, then delete it.");
            }
            var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == record.SupplierId).FirstOrDefaultAsync();
            // A negative id alone is not enough. Without its own pending queue item, the row goes
            // through the pending-delete path with a null TargetServerId.
            bool isPureLocalDraft = record.Id < 0 && ownQueue is not null && ownQueue.AttemptCount == 0;

            await db.RunInTransactionAsync(connection =>
            {
                if (string.Equals(record.TransactionType, "Credit", StringComparison.OrdinalIgnoreCase))
                {
                    // Reverses only the PO- parts recorded after ALLOC:. Credits without that
                    // prefix change no bill.
                    var allocations = ParseAllocations(record.Remarks);
                    if (allocations.Count > 0)
                        ApplyAllocationLocally(connection, allocations, -1);
                }
                // Only credits with a positive amount move to the advance. For debits the flag
                // does nothing locally, though on the pending-delete path it is still sent in the
                // payload.
                bool revertCredit = revertToAdvance && record.Amount > 0
                    && string.Equals(record.TransactionType, "Credit", StringComparison.OrdinalIgnoreCase);
                if (isPureLocalDraft)
                {
                    if (ownQueue is not null) connection.Delete(ownQueue);
                    connection.Delete(record);
                    if (revertCredit)
                    {
                        // The server never saw the draft, so the advance it leaves is queued as an
                        // advance payment of its own.
                        var advanceKey = AddToAdvanceLocally(connection, record.SupplierId, record.Amount, $"Reverted from {record.ReferenceNo} (txn {record.Id})");
                        connection.Insert(new SyncQueueItem
                        {
                            OperationId = Guid.NewGuid().ToString("N"),
                            Module = ModuleName,
                            OperationType = "AddAdvancePayment",
                            PayloadJson = JsonSerializer.Serialize(new SupplierAccountPendingPayload
                            {
                                LocalKey = advanceKey,
                                SupplierId = record.SupplierId,
                                SupplierName = supplier?.Name ?? string.Empty,
                                Amount = record.Amount,
                                PaymentType = record.PaymentType,
                                DisplayLabel = $"{supplier?.Name} - Advance payment {FormatMoney(record.Amount)}",
                            }),
                            Status = "Pending",
                            AttemptCount = 0,
                            CreatedAtUtc = DateTime.UtcNow,
                        });
                    }
                    // This return ends the transaction lambda, so the draft path queues no
                    // DeleteTransaction item.
                    return;
                }
                record.IsPendingDelete = true;
                connection.Update(record);
                // Here the advance is adjusted only locally; the server learns of it through
                // RevertToAdvance in the delete payload.
                if (revertCredit)
                    AddToAdvanceLocally(connection, record.SupplierId, record.Amount, $"Reverted from {record.ReferenceNo} (txn {record.Id})");
                // The row's earlier unsent queue item is replaced by the delete. Attempted and
                // conflicting items never reach this point because of the checks above.
                if (ownQueue is not null) connection.Delete(ownQueue);
                var pendingPayload = new SupplierAccountPendingPayload
                {
                    LocalKey = record.Id,
                    SupplierId = record.SupplierId,
                    SupplierName = supplier?.Name ?? string.Empty,
                    TargetServerId = record.Id > 0 ? record.Id : null,
                    RevertToAdvance = revertToAdvance,
                    Amount = record.Amount,
                    DisplayLabel = $"{supplier?.Name} - Delete {record.TransactionType} {FormatMoney(record.Amount)}",
                };
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "DeleteTransaction",
                    PayloadJson = JsonSerializer.Serialize(pendingPayload),
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow,
                });
            });

            // The balance excludes the row that was just flagged or removed.
            return SupplierAccountFormResult.Ok(await ComputeAccountSummaryBalanceAsync(db, record.SupplierId));
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Loads all of a supplier's ledger rows and drops those flagged pending delete in memory.
    /// Every balance and list in this class goes through it.
    /// </summary>
    private static async Task<List<LocalSupplierAccount>> GetActiveRowsAsync(SQLiteAsyncConnection db, int supplierId)
    {
        var rows = await db.Table<LocalSupplierAccount>().Where(x => x.SupplierId == supplierId).ToListAsync();
        return rows.Where(x => !x.IsPendingDelete).ToList();
    }

    /// <summary>
    /// Maps non-deleted purchase orders to bill rows. PurchaseId is the server id or 0, and the
    /// reference is PO-&lt;server id&gt; or LOCAL- followed by a short local token. Total, paid and
    /// balance are copied as stored, so updates made by ApplyAllocationLocally show up here.
    /// </summary>
    private async Task<List<SupplierBillRow>> BuildBillRowsAsync(SQLiteAsyncConnection db, int supplierId)
    {
        var pos = await db.Table<LocalPurchaseOrder>().Where(x => x.SupplierId == supplierId && x.IsDeletedLocally == false).ToListAsync();
        return pos.Select(x => new SupplierBillRow
        {
            PurchaseId = x.ServerId ?? 0,
            ReferenceNo = x.ServerId is > 0 ? $"PO-{x.ServerId}" : $"LOCAL-{ShortLocalReference(x.LocalId)}",
            PurchaseDate = x.OrderDate,
            BuyerName = string.IsNullOrWhiteSpace(x.AddedByName) ? "-" : x.AddedByName,
            Total = x.TotalCost,
            Paid = x.PaidAmount,
            Balance = x.Balance,
            Status = x.PaymentStatus,
        }).OrderByDescending(x => x.PurchaseDate).ThenByDescending(x => x.PurchaseId).ToList();
    }

    /// <summary>
    /// Removes hyphens, keeps at most the first eight characters and upper-cases them. For example,
    /// "ab12-cd34-ef56" gives "AB12CD34", and null gives an empty string.
    /// </summary>
    private static string ShortLocalReference(string? localId)
    {
        var token = (localId ?? string.Empty).Replace("-", string.Empty);
        return token.Length <= 8 ? token.ToUpperInvariant() : token[..8].ToUpperInvariant();
    }

    /// <summary>
    /// A direction of 0 or more adds the amount and a negative direction subtracts it. Paid is
    /// clamped between 0 and TotalCost and rounded to two places, then Balance and PaymentStatus
    /// are recomputed. Example: with TotalCost 1000 and Paid 700, adding 300 gives Paid 1000,
    /// Balance 0 and "Paid"; subtracting 300 again gives Paid 700, Balance 300 and "Partial".
    /// Orders without a server id or with a non-positive amount are skipped.
    /// </summary>
    private static void ApplyAllocationLocally(SQLiteConnection connection, Dictionary<int, decimal> alloc, int direction)
    {
        if (alloc.Count == 0) return;
        var purchaseIds = alloc.Keys.ToList();
        var rows = connection.Table<LocalPurchaseOrder>().Where(x => x.ServerId != null && purchaseIds.Contains((int)x.ServerId)).ToList();
        foreach (var row in rows)
        {
            if (!row.ServerId.HasValue || !alloc.TryGetValue(row.ServerId.Value, out var amount) || amount <= 0) continue;
            var delta = Math.Max(0m, amount);
            var paid = row.PaidAmount + (direction >= 0 ? delta : -delta);
            if (paid < 0) paid = 0;
            if (paid > row.TotalCost) paid = row.TotalCost;
            row.PaidAmount = decimal.Round(paid, 2);
            var balance = row.TotalCost - row.PaidAmount;
            if (balance < 0) balance = 0;
            row.Balance = decimal.Round(balance, 2);
            row.PaymentStatus = row.Balance == 0 ? "Paid" : row.PaidAmount > 0 ? "Partial" : "Unpaid";
            row.UpdatedDateTime = DateTime.Now;
            connection.Update(row);
        }
    }

    /// <summary>
    /// Returns the id of the row that received the amount, or 0 when the amount is not positive and
    /// nothing is written.
    /// </summary>
    private static int AddToAdvanceLocally(SQLiteConnection connection, int supplierId, decimal amount, string remarks)
    {
        if (amount <= 0) return 0;
        // The most recent ADV credit row absorbs the reverted amount, so there is at most one
        // growing advance row, and its remarks are kept if they are already set. No sync item is
        // queued for this change here; the row's id is returned for the caller that queues one.
        var existingAdvance = connection.Table<LocalSupplierAccount>().Where(x => x.SupplierId == supplierId && x.TransactionType == "Credit" && x.ReferenceNo == "ADV" && !x.IsPendingDelete)
            .OrderByDescending(x => x.TransactionDate).FirstOrDefault();
        if (existingAdvance is not null)
        {
            existingAdvance.Amount += amount;
            if (string.IsNullOrWhiteSpace(existingAdvance.Remarks)) existingAdvance.Remarks = remarks;
            connection.Update(existingAdvance);
            return existingAdvance.Id;
        }
        // Uses the same countdown key rule as the write methods, so the new advance row gets an id
        // below every existing one.
        var existingIds = connection.Table<LocalSupplierAccount>().ToList();
        int localKey = Math.Min(existingIds.Count == 0 ? 0 : existingIds.Min(x => x.Id), 0) - 1;
        connection.Insert(new LocalSupplierAccount
        {
            Id = localKey,
            SupplierId = supplierId,
            TransactionType = "Credit",
            PaymentType = "ADV",
            ReferenceNo = "ADV",
            Amount = amount,
            TransactionDate = DateTime.Now,
            Remarks = remarks,
            IsPendingSync = true,
        });
        return localKey;
    }

    /// <summary>
    /// Reads the JSON object between "ALLOC:" and the first '|', matching the prefix
    /// case-insensitively, and keeps only PO-&lt;int&gt; keys with positive amounts. A missing
    /// prefix, blank text or JSON that fails to parse all give an empty dictionary. Example:
    /// ALLOC:{"PO-11":300,"ADV":50} | ... gives {11: 300}.
    /// </summary>
    private static Dictionary<int, decimal> ParseAllocations(string? remarks)
    {
        var result = new Dictionary<int, decimal>();
        if (string.IsNullOrWhiteSpace(remarks)) return result;
        int idx = remarks.IndexOf("ALLOC:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return result;
        var jsonPart = remarks[(idx + "ALLOC:".Length)..].Trim();
        try
        {
            int end = jsonPart.IndexOf('|');
            if (end >= 0) jsonPart = jsonPart[..end].Trim();
            var parsed = JsonSerializer.Deserialize<Dictionary<string, decimal>>(jsonPart);
            if (parsed is not null)
            {
                foreach (var kv in parsed)
                {
                    if (kv.Key.StartsWith("PO-", StringComparison.OrdinalIgnoreCase) && int.TryParse(kv.Key.Substring(3), out var pid) && kv.Value > 0)
                        result[pid] = kv.Value;
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Joins distinct trimmed method names in first-seen order, ignoring case, and uses "Cash" when
    /// none are left. The bank id comes from the first Bank Transfer split with a positive account
    /// id. The bank name comes from the local bank account with that server id, or is null when
    /// none is stored.
    /// </summary>
    private async Task<(string paymentType, int? bankId, string? bankName)> ResolveSplitMetaAsync(SQLiteAsyncConnection db, List<SupplierAccountPaymentSplitModel> splits)
    {
        var distinctNames = splits.Select(s => (s.PaymentMethodName ?? "").Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string joined = distinctNames.Any() ? string.Join(", ", distinctNames) : "Cash";
        var bankSplit = splits.FirstOrDefault(s => string.Equals((s.PaymentMethodName ?? "").Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase) && s.BankAccountId is > 0);
        int? bankId = bankSplit?.BankAccountId;
        string? bankName = null;
        if (bankId.HasValue)
        {
            var bank = await db.Table<LocalBankAccount>().Where(b => b.ServerId == bankId.Value).FirstOrDefaultAsync();
            bankName = bank?.Name;
        }
        return (joined, bankId, bankName);
    }

    /// <summary>
    /// Scans this module's queue items with status Pending or NeedsReview and returns the first
    /// whose payload LocalKey equals the given id, skipping items whose JSON does not deserialize.
    /// Other statuses are ignored, so a row whose item has already finished is treated as having
    /// none.
    /// </summary>
    private static async Task<SyncQueueItem?> FindOwnQueueItemAsync(SQLiteAsyncConnection db, int localKey)
    {
        var items = await db.Table<SyncQueueItem>().Where(x => x.Module == ModuleName).ToListAsync();
        foreach (var item in items)
        {
            if (item.Status is not ("Pending" or "NeedsReview")) continue;
            try
            {
                var payload = JsonSerializer.Deserialize<SupplierAccountPendingPayload>(item.PayloadJson);
                if (payload?.LocalKey == localKey) return item;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Applies the same balance rule as GetSummaryAsync: credits minus debits over rows not pending
    /// delete, with TransactionType compared exactly.
    /// </summary>
    private static async Task<decimal> ComputeAccountSummaryBalanceAsync(SQLiteAsyncConnection db, int supplierId)
    {
        var txns = await GetActiveRowsAsync(db, supplierId);
        decimal credit = txns.Where(x => x.TransactionType == "Credit").Sum(x => x.Amount);
        decimal debit = txns.Where(x => x.TransactionType == "Debit").Sum(x => x.Amount);
        return credit - debit;
    }

    /// <summary>
    /// Prefers the signed-in user's full name, then their email, and falls back to "Unknown" when
    /// neither is set or there is no current user.
    /// </summary>
    private string CurrentUserDisplayName() => string.IsNullOrWhiteSpace(_authSession.Current?.FullName)
        ? string.IsNullOrWhiteSpace(_authSession.Current?.Email) ? "Unknown" : _authSession.Current!.Email!
        : _authSession.Current!.FullName!;

    /// <summary>
    /// Formats with the current culture, so 1234.5 becomes "1,234.50" under an English culture; the
    /// result appears only in queue display labels.
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString("N2");
}
