/*
 * Keeps a customer's account ledger in the local SQLite database and records pending operations in
 * a sync queue for a later server sync. Reads build balances and invoice lists from
 * LocalCustomerAccount and LocalSale rows, and they skip rows already marked for deletion.
 * Credits, debits and bonus conversions are first validated. They are then written under a
 * single-writer lock, inside one database transaction, together with their SyncQueueItem. A credit
 * is spread over open invoices oldest first, and any remainder becomes an advance. A delete either
 * removes an unsent local draft outright, or marks the row and queues a delete, undoing invoice
 * allocations along the way.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Customer;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;

namespace Mirelin.Maui.Services.Customer;

public sealed class CustomerAccountLocalService
{
    /// <summary>
    /// Tags every queue item this service writes. FindOwnQueueItemAsync filters on it, so changing
    /// it would orphan items already queued under the old value.
    /// </summary>
    private const string ModuleName = "CustomerAccount";
    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Lets only one add or delete run at a time within this instance. This keeps two writers from
    /// reading the same minimum Id and inserting the same negative local key. It is released in
    /// finally, so early failure returns also free it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public CustomerAccountLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Balance is credits minus debits over non-deleted rows: credits 500 and debits 120 give 380.
    /// If the customer row is missing, the summary still returns, with empty name and phone and
    /// zero bonus.
    /// </summary>
    public async Task<CustomerAccountSummary> GetSummaryAsync(int customerId)
    {
        var db = await _localDatabase.GetConnectionAsync();

        var customer = await db.Table<LocalCustomer>().Where(x => x.ServerId == customerId).FirstOrDefaultAsync();
        var rows = await GetActiveRowsAsync(db, customerId);

        var credit = rows.Where(x => x.TransactionType == "Credit").Sum(x => x.Amount);
        var debit = rows.Where(x => x.TransactionType == "Debit").Sum(x => x.Amount);

        var allInvoices = await BuildInvoiceRowsAsync(db, customerId);
        // An invoice counts as open only with a positive balance, so OpenTotal sums only amounts
        // still owed.
        var openRows = allInvoices.Where(x => x.Balance > 0).ToList();

        // Rows marked for deletion are already filtered out above, so this sees IsPendingDelete
        // only as a flag on rows that were kept.
        var hasPending = rows.Any(x => x.IsPendingSync || x.IsPendingDelete);

        return new CustomerAccountSummary
        {
            CustomerId = customerId,
            CustomerName = customer?.Name ?? string.Empty,
            CustomerEmail = customer?.Email,
            CustomerPhone = customer?.PhoneNumber ?? string.Empty,
            Balance = credit - debit,
            Bonus = customer?.BonusBalance ?? 0,
            OpenCount = openRows.Count,
            OpenTotal = openRows.Sum(x => x.Balance),
            TotalPaid = credit,
            TotalDebits = debit,
            HasPendingOperations = hasPending
        };
    }

    public async Task<List<CustomerInvoiceRow>> GetInvoicesAsync(int customerId, string scope = "Open")
    {
        var db = await _localDatabase.GetConnectionAsync();
        var rows = await BuildInvoiceRowsAsync(db, customerId);

        // Null means "open", and the match ignores case and surrounding spaces. Any value other
        // than open or paid leaves every invoice in the list.
        scope = (scope ?? "Open").Trim().ToLowerInvariant();
        if (scope == "open")
        {
            rows = rows.Where(x => x.Balance > 0).ToList();
        }
        else if (scope == "paid")
        {
            rows = rows.Where(x => x.Balance <= 0).ToList();
        }

        return rows.OrderByDescending(x => x.SaleDate).ThenByDescending(x => x.SaleId).ToList();
    }

    public async Task<List<CustomerTransactionRow>> GetTransactionsAsync(
        int customerId,
        DateTime? from = null,
        DateTime? to = null,
        string? type = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var rows = await GetActiveRowsAsync(db, customerId);

        if (from.HasValue)
        {
            // Lower bound is inclusive from midnight of the from day, whatever time of day was
            // passed.
            rows = rows.Where(x => x.TransactionDate >= from.Value.Date).ToList();
        }

        if (to.HasValue)
        {
            // Upper bound covers the whole to day: a to value at 15:30 still includes rows up to
            // the following midnight, exclusive.
            rows = rows.Where(x => x.TransactionDate < to.Value.Date.AddDays(1)).ToList();
        }

        if (!string.IsNullOrWhiteSpace(type))
        {
            // Type must equal the stored value exactly, case included, e.g. "Credit" or "Debit".
            rows = rows.Where(x => x.TransactionType == type).ToList();
        }

        return rows
            .OrderByDescending(x => x.TransactionDate)
            .ThenByDescending(x => x.Id)
            .Select(x => new CustomerTransactionRow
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
                IsPendingDelete = x.IsPendingDelete
            })
            .ToList();
    }

    public Task<CustomerAccountFormResult> AddCreditAsync(int customerId, List<CustomerAccountPaymentSplitModel> splits, string? remarks)
        => AddTransactionAsync(customerId, "Credit", splits, remarks, forceBonus: false);

    public Task<CustomerAccountFormResult> AddDebitAsync(int customerId, List<CustomerAccountPaymentSplitModel> splits, string? remarks)
        => AddTransactionAsync(customerId, "Debit", splits, remarks, forceBonus: false);

    public async Task<CustomerAccountFormResult> ConvertBonusAsync(int customerId, decimal amount)
    {
        // Zero or negative amounts are rejected here, before any split is built or the lock is
        // taken.
        if (amount <= 0)
        {
            return CustomerAccountFormResult.Fail("Please enter a valid bonus amount.");
        }

        var splits = new List<CustomerAccountPaymentSplitModel>
        {
            new() { PaymentMethodName = "BONUS", Amount = amount }
        };

        // Stored as a credit whose single split is named BONUS. DeleteTransactionAsync later
        // recognises it by that payment type and restores the bonus.
        return await AddTransactionAsync(customerId, "Credit", splits, "BONUS CONVERSION", forceBonus: true);
    }

    private async Task<CustomerAccountFormResult> AddTransactionAsync(
        int customerId,
        string direction,
        List<CustomerAccountPaymentSplitModel> splits,
        string? remarks,
        bool forceBonus)
    {
        // Splits with zero or negative amounts are dropped silently. A null list behaves like an
        // empty one and fails below.
        var cleaned = (splits ?? new List<CustomerAccountPaymentSplitModel>())
            .Where(s => s.Amount > 0)
            .ToList();

        if (cleaned.Count == 0)
        {
            return CustomerAccountFormResult.Fail("Please enter a valid amount.");
        }

        // Names are compared trimmed and case-insensitively, so "Cash" and " cash " count as a
        // repeat and are refused. A blank name is refused too, so every split left carries a
        // usable method name.
        if (cleaned.GroupBy(s => (s.PaymentMethodName ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Any(g => string.IsNullOrWhiteSpace(g.Key) || g.Count() > 1))
        {
            return CustomerAccountFormResult.Fail("Select each payment method only once.");
        }

        foreach (var split in cleaned)
        {
            // A Bank Transfer split needs a positive bank account id, and a null id fails the same
            // way as zero. Combined with the duplicate check, at most one bank split reaches the
            // write.
            if (string.Equals(split.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase)
                && split.BankAccountId is null or <= 0)
            {
                return CustomerAccountFormResult.Fail("Please select a Bank Account for the Bank Transfer amount.");
            }
        }

        // The total is taken from the cleaned splits, so splits of 100, 0 and 50 give 150.
        decimal totalAmount = cleaned.Sum(s => s.Amount);

        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            var customer = await db.Table<LocalCustomer>().Where(x => x.ServerId == customerId).FirstOrDefaultAsync();
            if (customer == null)
            {
                return CustomerAccountFormResult.Fail("Customer not found.");
            }

            // Checked inside the lock so the bonus balance read here is not changed by another
            // write before the decrement below.
            if (forceBonus && totalAmount > customer.BonusBalance)
            {
                return CustomerAccountFormResult.Fail("Bonus amount cannot exceed the available bonus balance.");
            }

            var meta = await ResolveSplitMetaAsync(db, cleaned);
            string paymentTypeJoined = meta.PaymentType;
            int? bankId = meta.BankId;
            string? bankName = meta.BankName;
            string splitsJson = JsonSerializer.Serialize(cleaned.Select(s => new
            {
                PaymentMethod = s.PaymentMethodName,
                Amount = s.Amount,
                BankId = s.BankAccountId,
                BankName = string.Equals(s.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase) ? bankName : null,
                Ref = s.BankReferenceNo,
                Note = s.Note
            }));

            // New local rows get negative ids below both zero and every existing id. Ids {5, -2,
            // 10} give -3; an empty table or only positive ids give -1. The write lock keeps this
            // read and the insert from interleaving with another add.
            var allRows = await db.Table<LocalCustomerAccount>().ToListAsync();
            int minId = allRows.Count == 0 ? 0 : allRows.Min(x => x.Id);
            int localKey = Math.Min(minId, 0) - 1;

            Dictionary<int, decimal>? allocation = null;
            // A bonus conversion always uses its fixed text. Otherwise blank remarks become a
            // default that depends on direction, and given remarks are kept as they are.
            string serverRemarks = forceBonus
                ? "BONUS CONVERSION"
                : string.IsNullOrWhiteSpace(remarks)
                    ? (direction == "Credit" ? "CUSTOMER PAYMENT" : "Manual debit/refund out")
                    : remarks!;

            var record = new LocalCustomerAccount
            {
                Id = localKey,
                CustomerId = customerId,
                TransactionType = direction,
                PaymentType = paymentTypeJoined,
                BankId = bankId,
                BankName = bankName,
                Amount = totalAmount,
                TransactionDate = DateTime.Now,
                AddedByName = CurrentUserDisplayName(),
                IsPendingSync = true,
                IsPendingDelete = false
            };

            if (direction == "Credit")
            {
                // Only unpaid invoices with a server id are paid, oldest first. Sales known only
                // locally have SaleId 0 and are skipped, so allocation keys can always be matched
                // back to a server sale.
                var invoices = (await BuildInvoiceRowsAsync(db, customerId))
                    .Where(x => x.Balance > 0 && x.SaleId > 0)
                    .OrderBy(x => x.SaleDate)
                    .ThenBy(x => x.SaleId)
                    .ToList();

                // Walks the invoices, paying each up to its balance. Paying 250 against SO-7 owing
                // 100 and SO-9 owing 80 gives SO-7:100, SO-9:80 and ADV:70. Paying 150 gives
                // SO-7:100 and SO-9:50, with no ADV.
                var remaining = totalAmount;
                var alloc = new Dictionary<string, decimal>();
                foreach (var invoice in invoices)
                {
                    if (remaining <= 0) break;
                    var pay = Math.Min(invoice.Balance, remaining);
                    if (pay > 0)
                    {
                        alloc[$"SO-{invoice.SaleId}"] = pay;
                        remaining -= pay;
                    }
                }

                if (remaining > 0)
                {
                    alloc["ADV"] = remaining;
                }

                // ReferenceNo lists the keys, e.g. "SO-7,SO-9,ADV", or just "ADV" when nothing was
                // owed. AddToAdvanceLocally later looks for rows whose reference is exactly "ADV".
                record.ReferenceNo = string.Join(",", alloc.Keys);
                // The ALLOC part must come first and end at the first '|'. ParseAllocations reads
                // it back from there when the credit is deleted.
                record.Remarks = $"ALLOC:{JsonSerializer.Serialize(alloc)} | SPLITS:{splitsJson} | {serverRemarks}";
                // Keeps only the invoice parts, keyed by numeric sale id. The advance remainder
                // changes no sale.
                allocation = alloc
                    .Where(kv => kv.Key.StartsWith("SO-", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(kv => int.Parse(kv.Key.Substring(3)), kv => kv.Value);
            }
            else
            {
                record.ReferenceNo = "DEBIT";
                record.Remarks = "SPLITS:" + splitsJson + " | " + serverRemarks;
            }

            // The queued payload carries LocalKey so FindOwnQueueItemAsync can link the queue item
            // back to this ledger row. It holds the server remarks, not the ALLOC/SPLITS text
            // stored locally.
            var pendingPayload = new CustomerAccountPendingPayload
            {
                LocalKey = localKey,
                CustomerId = customerId,
                CustomerName = customer.Name,
                Amount = totalAmount,
                PaymentType = paymentTypeJoined,
                BankId = bankId,
                Remarks = serverRemarks,
                Splits = cleaned.Select(s => new CustomerAccountPendingSplitPayload
                {
                    PaymentMethodName = s.PaymentMethodName,
                    Amount = s.Amount,
                    BankAccountId = s.BankAccountId,
                    TransactionRefNo = s.BankReferenceNo,
                    Note = s.Note
                }).ToList(),
                DisplayLabel = forceBonus
                    ? customer.Name + " - Bonus conversion " + FormatMoney(totalAmount)
                    : $"{customer.Name} - {direction} {FormatMoney(totalAmount)}"
            };

            string operationType = forceBonus ? "ConvertBonus" : (direction == "Credit" ? "AddCredit" : "AddDebit");

            // The ledger row, queue item, invoice updates and bonus decrement commit or roll back
            // together. A failure leaves neither a row without its queue item nor invoices paid by
            // a missing row.
            await db.RunInTransactionAsync((connection) =>
            {
                connection.Insert(record);

                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = operationType,
                    PayloadJson = JsonSerializer.Serialize(pendingPayload),
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                });

                if (allocation != null && allocation.Count > 0)
                {
                    ApplyAllocationLocally(connection, allocation, +1);
                }

                if (forceBonus)
                {
                    // Clamped at zero, though the check above already refuses amounts over the
                    // balance.
                    customer.BonusBalance = Math.Max(0, customer.BonusBalance - totalAmount);
                    connection.Update(customer);
                }
            });

            // The balance is read after the commit, so it already includes the new row.
            var summaryAfter = await ComputeAccountSummaryBalanceAsync(db, customerId);
            return CustomerAccountFormResult.Ok(summaryAfter);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<CustomerAccountFormResult> DeleteTransactionAsync(int localId, bool revertToAdvance)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            var record = await db.Table<LocalCustomerAccount>()
                .Where(x => x.Id == localId)
                .FirstOrDefaultAsync();

            if (record == null)
            {
                return CustomerAccountFormResult.Fail("Transaction not found.");
            }

            // Deleting again is a no-op that succeeds, but it carries no balance.
            if (record.IsPendingDelete)
            {
                return CustomerAccountFormResult.Ok();
            }

            var ownQueue = await FindOwnQueueItemAsync(db, localId);
            // Sync-conflict items and items already sent at least once block the delete. That way
            // a row is not removed locally while its fate on the server is unknown.
            if (ownQueue is { Status: "NeedsReview" })
            {
                return CustomerAccountFormResult.Fail(
                    "This transaction has a sync conflict. Resolve synchronization before deleting it.");
            }

            if (ownQueue is { Status: "Pending", AttemptCount: > 0 })
            {
                return CustomerAccountFormResult.Fail(
                    "This transaction has a previously attempted sync. Synchronize it first, then delete it.");
            }

            var customer = await db.Table<LocalCustomer>()
                .Where(x => x.ServerId == record.CustomerId)
                .FirstOrDefaultAsync();

            // A draft has a negative id and an unsent queue item. Both can simply be removed,
            // because the server has never seen it.
            bool isPureLocalDraft = record.Id < 0 && ownQueue is { AttemptCount: 0 };

            await db.RunInTransactionAsync((connection) =>
            {
                // Only credits carry allocations and bonus. Deleting a debit just marks it, or
                // drops it as a draft, and queues the change.
                if (string.Equals(record.TransactionType, "Credit", StringComparison.OrdinalIgnoreCase))
                {
                    var alloc = ParseAllocations(record.Remarks);
                    if (alloc.Count > 0)
                    {
                        // Reverses the invoice payments recorded in the row's ALLOC text, which
                        // lowers paid amounts and raises balances again.
                        ApplyAllocationLocally(connection, alloc, -1);
                    }

                    if (customer != null)
                    {
                        if (string.Equals(record.PaymentType, "BONUS", StringComparison.OrdinalIgnoreCase))
                        {
                            // A deleted bonus conversion returns its amount to the bonus balance,
                            // rounded to two places. Negative amounts add nothing.
                            customer.BonusBalance = decimal.Round(
                                customer.BonusBalance + Math.Max(0, record.Amount), 2, MidpointRounding.AwayFromZero);
                            connection.Update(customer);
                        }
                        // A draft the server never saw has no ledger row there to revert, and
                        // no customer operation carries an advance alone, so it leaves none.
                        else if (revertToAdvance && record.Amount > 0 && !isPureLocalDraft)
                        {
                            // Flagged before AddToAdvanceLocally runs, so its search for an active
                            // ADV row cannot pick this same row.
                            record.IsPendingDelete = true;
                            connection.Update(record);
                            AddToAdvanceLocally(connection, record.CustomerId, record.Amount,
                                $"Reverted from {record.ReferenceNo} (txn {record.Id})");
                        }
                    }
                }

                // A draft vanishes together with its queue item, and no delete is queued, because
                // nothing exists on the server to remove.
                if (isPureLocalDraft)
                {
                    if (ownQueue != null)
                    {
                        connection.Delete(ownQueue);
                    }

                    connection.Delete(record);
                    return;
                }

                record.IsPendingDelete = true;
                connection.Update(record);

                // Any add still queued for this row is dropped. Earlier checks guarantee it is
                // Pending and never attempted, so the server gets only the delete.
                if (ownQueue != null)
                {
                    connection.Delete(ownQueue);
                }

                // TargetServerId is set only for positive, server-assigned ids. A negative id
                // sends just the local key.
                var pendingPayload = new CustomerAccountPendingPayload
                {
                    LocalKey = record.Id,
                    CustomerId = record.CustomerId,
                    CustomerName = customer?.Name ?? string.Empty,
                    TargetServerId = record.Id > 0 ? record.Id : null,
                    RevertToAdvance = revertToAdvance,
                    Amount = record.Amount,
                    DisplayLabel = $"{customer?.Name} - Delete {record.TransactionType} {FormatMoney(record.Amount)}"
                };

                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "DeleteTransaction",
                    PayloadJson = JsonSerializer.Serialize(pendingPayload),
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                });
            });

            var summaryAfter = await ComputeAccountSummaryBalanceAsync(db, record.CustomerId);
            return CustomerAccountFormResult.Ok(summaryAfter);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Rows flagged IsPendingDelete are filtered out after loading, so balances and lists reflect a
    /// delete before it syncs.
    /// </summary>
    private static async Task<List<LocalCustomerAccount>> GetActiveRowsAsync(
        SQLite.SQLiteAsyncConnection db,
        int customerId)
    {
        var rows = await db.Table<LocalCustomerAccount>()
            .Where(x => x.CustomerId == customerId)
            .ToListAsync();

        return rows.Where(x => !x.IsPendingDelete).ToList();
    }

    /// <summary>
    /// Sales deleted locally are excluded. A sale without a server id gets SaleId 0 and a LOCAL-
    /// reference built from its local id.
    /// </summary>
    private async Task<List<CustomerInvoiceRow>> BuildInvoiceRowsAsync(
        SQLite.SQLiteAsyncConnection db,
        int customerId)
    {
        var rows = await db.Table<LocalSale>()
            .Where(x => x.CustomerId == customerId && x.IsDeletedLocally == false)
            .ToListAsync();

        return rows
            .Select(x => new CustomerInvoiceRow
            {
                SaleId = x.ServerId ?? 0,
                ReferenceNo = x.ServerId is > 0 ? $"SO-{x.ServerId.Value}" : "LOCAL-" + ShortLocalReference(x.LocalId),
                SaleDate = x.SaleDate,
                Total = x.TotalCost,
                Paid = x.PaidAmount,
                Balance = x.Balance,
                Status = x.PaymentStatus,
                SalespersonName = string.IsNullOrWhiteSpace(x.SalespersonName) ? "-" : x.SalespersonName
            })
            .OrderByDescending(x => x.SaleDate)
            .ThenByDescending(x => x.SaleId)
            .ToList();
    }

    /// <summary>
    /// Drops hyphens and keeps the first eight characters, uppercased. A null id gives an empty
    /// string.
    /// </summary>
    private static string ShortLocalReference(string localId)
    {
        var raw = (localId ?? string.Empty).Replace("-", string.Empty);
        return raw.Length <= 8 ? raw.ToUpperInvariant() : raw[..8].ToUpperInvariant();
    }

    /// <summary>
    /// A direction of +1 adds each amount to a sale's paid total, and -1 subtracts it. Sales
    /// without a server id or without an entry in alloc are left alone.
    /// </summary>
    private static void ApplyAllocationLocally(SQLite.SQLiteConnection connection, Dictionary<int, decimal> alloc, int direction)
    {
        if (alloc.Count == 0) return;
        var saleIds = alloc.Keys.ToList();

        var rows = connection.Table<LocalSale>()
            .Where(x => x.ServerId != null && saleIds.Contains((int)x.ServerId))
            .ToList();

        foreach (var sale in rows)
        {
            if (!sale.ServerId.HasValue) continue;
            if (!alloc.TryGetValue(sale.ServerId.Value, out var amount)) continue;
            if (amount <= 0) continue;

            amount = Math.Max(0, amount);

            var delta = direction >= 0 ? amount : -amount;
            // Paid is clamped to the range 0 to TotalCost, and balance is derived from it. Total
            // 200 and paid 50, plus 100, gives paid 150, balance 50 and status Partial. Then -100
            // gives paid 50 again.
            var newPaid = sale.PaidAmount + delta;
            if (newPaid < 0) newPaid = 0;
            if (newPaid > sale.TotalCost) newPaid = sale.TotalCost;

            sale.PaidAmount = decimal.Round(newPaid, 2);
            var newBalance = sale.TotalCost - sale.PaidAmount;
            if (newBalance < 0) newBalance = 0;
            sale.Balance = decimal.Round(newBalance, 2);
            sale.PaymentStatus = sale.Balance == 0 ? "Paid" : (sale.PaidAmount > 0 ? "Partial" : "Unpaid");
            sale.UpdatedDateTime = DateTime.Now;

            connection.Update(sale);
        }
    }

    /// <summary>
    /// Adds to the customer's latest active "ADV" credit when one exists, and creates one
    /// otherwise. Amounts of zero or less change nothing.
    /// </summary>
    private static void AddToAdvanceLocally(SQLite.SQLiteConnection connection, int customerId, decimal amount, string remarks)
    {
        if (amount <= 0) return;

        var advance = connection.Table<LocalCustomerAccount>()
            .Where(x => x.CustomerId == customerId
                        && x.TransactionType == "Credit"
                        && x.ReferenceNo == "ADV"
                        && x.IsPendingDelete == false)
            .OrderByDescending(x => x.TransactionDate)
            .FirstOrDefault();

        if (advance != null)
        {
            advance.Amount += amount;
            // An existing remark is kept. The revert note is written only when the advance row had
            // none.
            if (string.IsNullOrWhiteSpace(advance.Remarks))
            {
                advance.Remarks = remarks;
            }

            connection.Update(advance);
            return;
        }

        // Same negative-key scheme as new transactions, taken from ids in the whole table. It runs
        // inside the caller's transaction under the write lock.
        var all = connection.Table<LocalCustomerAccount>().ToList();
        int minId = all.Count == 0 ? 0 : all.Min(x => x.Id);
        int localKey = Math.Min(minId, 0) - 1;

        connection.Insert(new LocalCustomerAccount
        {
            Id = localKey,
            CustomerId = customerId,
            TransactionType = "Credit",
            PaymentType = "ADV",
            ReferenceNo = "ADV",
            Amount = amount,
            TransactionDate = DateTime.Now,
            Remarks = remarks,
            IsPendingSync = true
        });
    }

    /// <summary>
    /// Reads the JSON after "ALLOC:" up to the first '|', and keeps only positive "SO-n" entries.
    /// "ALLOC:{\"SO-7\":100,\"ADV\":70} | ..." gives {7: 100}. Missing markers, keys that are not
    /// numeric and malformed JSON yield fewer or no entries instead of throwing.
    /// </summary>
    private static Dictionary<int, decimal> ParseAllocations(string? remarks)
    {
        var result = new Dictionary<int, decimal>();
        if (string.IsNullOrWhiteSpace(remarks)) return result;
        int idx = remarks.IndexOf("ALLOC:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return result;
        var jsonStart = remarks.Substring(idx + "ALLOC:".Length).Trim();
        try
        {
            int endIdx = jsonStart.IndexOf('|');
            if (endIdx >= 0) jsonStart = jsonStart.Substring(0, endIdx).Trim();

            var dict = JsonSerializer.Deserialize<Dictionary<string, decimal>>(jsonStart);
            if (dict == null) return result;
            foreach (var kv in dict)
            {
                if (kv.Key.StartsWith("SO-", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(kv.Key.Substring(3), out var sid) && kv.Value > 0)
                    {
                        result[sid] = kv.Value;
                    }
                }
            }
        }
        catch
        {
        }
        return result;
    }

    private async Task<(string PaymentType, int? BankId, string? BankName)> ResolveSplitMetaAsync(
        SQLite.SQLiteAsyncConnection db,
        List<CustomerAccountPaymentSplitModel> splits)
    {
        var methodNames = splits
            .Select(s => (s.PaymentMethodName ?? string.Empty).Trim())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Distinct method names are joined with ", ", so Cash plus Bank Transfer gives "Cash, Bank
        // Transfer". A single BONUS split gives "BONUS", which deletion checks for. "Cash" is used
        // only when no name remains.
        string joined = methodNames.Count == 0 ? "Cash" : string.Join(", ", methodNames);

        // The bank comes from the first Bank Transfer split with a positive account id. Its name
        // is looked up by server id and stays null if no local bank account matches.
        var bankSplit = splits.FirstOrDefault(s =>
            string.Equals(s.PaymentMethodName?.Trim(), "Bank Transfer", StringComparison.OrdinalIgnoreCase)
            && s.BankAccountId is > 0);

        int? bankId = bankSplit?.BankAccountId;
        string? bankName = null;
        if (bankId.HasValue)
        {
            var localBank = await db.Table<LocalBankAccount>()
                .Where(b => b.ServerId == bankId.Value)
                .FirstOrDefaultAsync();
            bankName = localBank?.Name;
        }

        return (joined, bankId, bankName);
    }

    /// <summary>
    /// Scans this module's Pending and NeedsReview items and returns the first whose payload
    /// LocalKey matches. Payloads that cannot be parsed are skipped, and items with other statuses
    /// are never returned.
    /// </summary>
    private static async Task<SyncQueueItem?> FindOwnQueueItemAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        var items = await db.Table<SyncQueueItem>().Where(x => x.Module == ModuleName).ToListAsync();
        foreach (var item in items)
        {
            if (item.Status != "Pending" && item.Status != "NeedsReview") continue;
            try
            {
                var payload = JsonSerializer.Deserialize<CustomerAccountPendingPayload>(item.PayloadJson);
                if (payload?.LocalKey == localKey)
                {
                    return item;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same credit-minus-debit rule over active rows as GetSummaryAsync, so results after
    /// a write match the summary.
    /// </summary>
    private static async Task<decimal> ComputeAccountSummaryBalanceAsync(SQLite.SQLiteAsyncConnection db, int customerId)
    {
        var rows = await GetActiveRowsAsync(db, customerId);
        var credit = rows.Where(x => x.TransactionType == "Credit").Sum(x => x.Amount);
        var debit = rows.Where(x => x.TransactionType == "Debit").Sum(x => x.Amount);
        return credit - debit;
    }

    /// <summary>
    /// Prefers the signed-in user's full name, then their email, then "Unknown" when neither is set
    /// or no session exists.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName)) return _authSession.Current!.FullName!;
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.Email)) return _authSession.Current!.Email!;
        return "Unknown";
    }

    /// <summary>
    /// Two decimals with the current culture's grouping, e.g. 1234.5 shows as 1,234.50 under an
    /// English culture.
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString("N2");
}
