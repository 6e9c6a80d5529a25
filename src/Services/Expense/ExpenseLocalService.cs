/*
 * Keeps expense records in the local SQLite database and queues each change for a later server
 * sync. Reads give a searchable, paged list and the data for an add/edit form. SaveAsync validates
 * and normalizes the form, writes the expense row, and creates or refreshes one queue item whose
 * payload is built from that row. DeleteAsync either removes an expense that never reached the
 * server or marks it deleted and queues a Delete. FindQueueAsync links a row to its queue item by
 * matching the LocalId inside the payload JSON. Saves and deletes run one at a time under a shared
 * lock.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Expense;

public sealed class ExpenseLocalService
{
    /// <summary>
    /// Tags every queue item this service writes, and limits the queue scan in FindQueueAsync to
    /// those items.
    /// </summary>
    private const string ModuleName = "Expense";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Lets only one SaveAsync or DeleteAsync run at a time in this instance, so finding the queue
    /// item and then writing the row and queue cannot interleave with another write.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ExpenseLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    public async Task<ExpensePagedResult> GetPagedListAsync(
        int page,
        int pageSize,
        string search)
    {
        // Pages start at 1, so zero or negative requests become page 1.
        page = Math.Max(page, 1);

        // Only the sizes 10, 25, 50 and 100 are accepted; any other value, for example 20, falls
        // back to 10.
        pageSize = pageSize is 10 or 25 or 50 or 100
            ? pageSize
            : 10;

        search = (search ?? string.Empty).Trim();

        SQLite.SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

        // Soft-deleted rows are dropped in the query, while sorting runs in memory: newest expense
        // date first, then higher server id, then newest added time. A row with no ServerId sorts
        // as 0, so it comes after synced rows with the same date.
        List<LocalExpense> allRows = (await db.Table<LocalExpense>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync())
            .OrderByDescending(x => x.ExpenseDate)
            .ThenByDescending(x => x.ServerId ?? 0)
            .ThenByDescending(x => x.AddedDateTime)
            .ToList();

        // TotalCount is taken before the search filter, so it counts every non-deleted row;
        // FilteredCount below counts the search matches.
        int totalCount = allRows.Count;

        IEnumerable<LocalExpense> filtered = allRows;

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Case-insensitive substring match on title, payment label or server id digits. For
            // example, "12" matches ServerId 312, and unsynced rows can only match on text.
            filtered = filtered.Where(x =>
                x.ExpenseTitle.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.PaymentMethod.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (x.ServerId?.ToString() ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        List<LocalExpense> filteredList = filtered.ToList();

        int filteredCount = filteredList.Count;

        // Always at least one page, even with no matches. For example, 23 matches at size 10 give
        // ceil(2.3) = 3 pages.
        int totalPages = Math.Max(
            1,
            (int)Math.Ceiling(filteredCount / (double)pageSize));

        // Out-of-range pages are clamped to the last page. With 3 pages, a request for page 5
        // becomes page 3, which skips 20 rows and returns the remaining 3.
        page = Math.Min(page, totalPages);

        List<ExpenseListItem> items = filteredList
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new ExpenseListItem
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                ExpenseTitle = x.ExpenseTitle,
                Amount = x.Amount,
                ExpenseDate = x.ExpenseDate,
                PaymentMethod = x.PaymentMethod,
                AddedByName = x.AddedByName ?? string.Empty,
                IsPendingCreate = !x.ServerId.HasValue
            })
            .ToList();

        return new ExpensePagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    public async Task<ExpenseFormData?> GetFormDataAsync(string? localId)
    {
        SQLite.SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

        ExpenseEditModel model;

        // With no localId, a blank model is built for a new expense, with one zero-amount Cash
        // split as the starting payment line.
        if (string.IsNullOrWhiteSpace(localId))
        {
            model = new ExpenseEditModel
            {
                ExpenseDate = DateTime.Now,
                PaymentSplits =
                [
                    new ExpensePaymentSplitEditModel
                    {
                        PaymentMethodName = "Cash",
                        Amount = 0m
                    }
                ]
            };
        }
        else
        {
            LocalExpense? existing = await db.Table<LocalExpense>()
                .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

            // Returns null when the id is unknown or the row is soft-deleted, so callers can tell
            // "not found" apart from an empty form.
            if (existing == null)
                return null;

            model = new ExpenseEditModel
            {
                LocalId = existing.LocalId,
                ServerId = existing.ServerId,
                BaseServerVersion = existing.LastChangedTicks,
                ExpenseTitle = existing.ExpenseTitle,
                Amount = existing.Amount,
                ExpenseDate = existing.ExpenseDate,
                ExpCategoryId = existing.ExpCategoryId,
                StoreId = existing.StoreId,
                ReferenceNumber = existing.ReferenceNumber,
                Description = existing.Description,
                PaymentSplits = ParsePaymentSplits(existing)
            };
        }

        // Lookup lists for the form: stores by name, non-deleted categories, only enabled payment
        // methods, and all bank accounts. Everything except stores is sorted in memory, ignoring
        // case.
        List<LocalStore> stores = await db.Table<LocalStore>()
            .OrderBy(x => x.StoreName)
            .ToListAsync();

        List<LocalExpenseCategory> categories = (await db.Table<LocalExpenseCategory>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync())
            .OrderBy(x => x.CategoryName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<LocalPaymentMethod> paymentMethods = (await db.Table<LocalPaymentMethod>()
            .Where(x => x.IsEnabled)
            .ToListAsync())
            .OrderBy(x => x.PaymentMethodName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<LocalBankAccount> bankAccounts = (await db.Table<LocalBankAccount>()
            .ToListAsync())
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ExpenseFormData
        {
            Model = model,
            Stores = stores,
            Categories = categories,
            PaymentMethods = paymentMethods,
            BankAccounts = bankAccounts
        };
    }

    public async Task<ExpenseSaveResult> SaveAsync(
        ExpenseEditModel model)
    {
        // A null model is rejected before the lock is taken.
        if (model == null)
            return ExpenseSaveResult.Fail("Expense data is required.");

        await _writeLock.WaitAsync();

        try
        {
            SQLite.SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

            // Validation runs inside the lock and produces the trimmed, rounded values written
            // below; the raw model is used only for date, category and store.
            ExpenseValidationResult validation = await ValidateAsync(db, model);

            if (!validation.Success)
                return ExpenseSaveResult.Fail(validation.Message);

            SyncQueueItem? existingQueue = null;

            bool isNew = string.IsNullOrWhiteSpace(model.LocalId);

            LocalExpense row;

            if (isNew)
            {
                // A new row gets a fresh GUID LocalId, no ServerId and zero change ticks. Its
                // ExpenseDate is replaced by the model's date further down.
                row = new LocalExpense
                {
                    LocalId = Guid.NewGuid().ToString("N"),
                    ServerId = null,
                    ExpenseDate = DateTime.Now,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A missing row falls back to a new entity, and the blank-LocalId check below
                // turns that case into "Expense not found".
                row = await db.Table<LocalExpense>()
                    .Where(x => x.LocalId == model.LocalId && !x.IsDeletedLocally)
                    .FirstOrDefaultAsync()
                    ?? new LocalExpense();

                if (string.IsNullOrWhiteSpace(row.LocalId))
                    return ExpenseSaveResult.Fail("Expense not found.");

                existingQueue = await FindQueueAsync(db, row.LocalId);

                // An edit is blocked when its queue item has already been attempted, unless that
                // item is flagged NeedsReview. A NeedsReview item is reset to Pending below, with
                // its attempt count cleared.
                if (existingQueue != null &&
                    existingQueue.AttemptCount > 0 &&
                    existingQueue.Status != "NeedsReview")
                {
                    return ExpenseSaveResult.Fail(
                        "This Expense has a previously attempted sync. Synchronize it first, then edit it.");
                }

                row.UpdatedDateTime = DateTime.Now;
                row.AddedById = _authSession.UserId;
                row.AddedByName = CurrentUserDisplayName();
            }

            row.ExpenseTitle = validation.ExpenseTitle;
            row.Amount = validation.Amount;
            row.ExpenseDate = model.ExpenseDate;
            row.ExpCategoryId = model.ExpCategoryId;
            row.StoreId = model.StoreId;
            row.ReferenceNumber = validation.ReferenceNumber;
            row.Description = validation.Description;
            row.PaymentMethod = validation.PaymentMethod;
            row.BankId = validation.BankId;
            // Splits are stored as JSON, and BuildPendingPayload reads them back from this field,
            // so it has to be set before the payload is built.
            row.PaymentSplitsJson = JsonSerializer.Serialize(validation.Splits);
            row.IsDeletedLocally = false;

            // The operation depends on ServerId, not on isNew. An edit of a row that never reached
            // the server stays a Create, so the server receives a single create carrying the
            // latest values.
            string operationType = row.ServerId == null
                ? "Create"
                : "Update";

            string payloadJson = JsonSerializer.Serialize(
                BuildPendingPayload(row));

            // The row write and the queue write commit together, so a row is never saved without
            // its queue entry, or the other way round.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                    connection.Insert(row);
                else
                    connection.Update(row);

                // An existing queue item is overwritten in place, so repeated edits leave one
                // queue entry per expense rather than one per save.
                if (existingQueue != null)
                {
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.LastAttemptAtUtc = null;
                    existingQueue.AttemptCount = 0;
                    connection.Update(existingQueue);
                }
                else
                {
                    connection.Insert(new SyncQueueItem
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Module = ModuleName,
                        OperationType = operationType,
                        PayloadJson = payloadJson,
                        Status = "Pending",
                        AttemptCount = 0,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                }
            });

            return ExpenseSaveResult.Ok(row.LocalId, operationType);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<ExpenseDeleteResult> DeleteAsync(string localId)
    {
        // Blank ids are rejected before the lock is taken.
        if (string.IsNullOrWhiteSpace(localId))
            return ExpenseDeleteResult.Fail("Invalid Expense.");

        await _writeLock.WaitAsync();

        try
        {
            SQLite.SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

            LocalExpense? row = await db.Table<LocalExpense>()
                .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

            if (row == null)
                return ExpenseDeleteResult.Fail("Expense not found.");

            SyncQueueItem? existingQueue = await FindQueueAsync(db, localId);

            // Unlike SaveAsync, deletion is also refused for NeedsReview items, so a conflict must
            // be resolved before the row can go.
            if (existingQueue?.Status == "NeedsReview")
            {
                return ExpenseDeleteResult.Fail(
                    "This Expense has a sync conflict. Resolve synchronization before deleting it.");
            }

            // Any other queue item that has already been attempted also blocks deletion, because
            // its outcome on the server is not yet known here.
            if (existingQueue != null && existingQueue.AttemptCount > 0)
            {
                return ExpenseDeleteResult.Fail(
                    "This Expense has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // Never created on Server: remove locally only.
            if (row.ServerId == null)
            {
                // Removes the row and its pending Create together, so nothing about this expense
                // is ever sent.
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue != null)
                        connection.Delete(existingQueue);

                    connection.Delete(row);
                });

                return ExpenseDeleteResult.Ok(localOnly: true);
            }

            // A row known to the server is only soft-deleted, which hides it from the list and
            // form queries, and the payload built next carries IsDeletedLocally = true.
            row.IsDeletedLocally = true;

            string payloadJson = JsonSerializer.Serialize(
                BuildPendingPayload(row));

            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(row);

                // Any pending Create or Update for this row is discarded and replaced by a single
                // Delete operation.
                if (existingQueue != null)
                    connection.Delete(existingQueue);

                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "Delete",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                });
            });

            return ExpenseDeleteResult.Ok(localOnly: false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<ExpenseValidationResult> ValidateAsync(SQLite.SQLiteAsyncConnection db, ExpenseEditModel model)
    {
        // A null title becomes empty and is trimmed before the required and 100-character checks.
        string title = (model.ExpenseTitle ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(title))
            return ExpenseValidationResult.Fail("Expense Title is required.");

        if (title.Length > 100)
            return ExpenseValidationResult.Fail("Expense Title cannot exceed 100 characters.");

        // The store id must be positive and must match a store already cached locally by ServerId.
        if (model.StoreId <= 0)
            return ExpenseValidationResult.Fail("Store is required.");

        int storeExists = await db.Table<LocalStore>()
            .Where(x => x.ServerId == model.StoreId)
            .CountAsync();

        if (storeExists == 0)
            return ExpenseValidationResult.Fail("Selected Store is not available offline.");

        // Only 0 counts as "no category"; any other id must match a non-deleted cached category.
        if (model.ExpCategoryId == 0)
            return ExpenseValidationResult.Fail("Expense Category is required.");

        int categoryExists = await db.Table<LocalExpenseCategory>()
            .Where(x => x.ServerId == model.ExpCategoryId && !x.IsDeletedLocally)
            .CountAsync();

        if (categoryExists == 0)
            return ExpenseValidationResult.Fail("Selected Expense Category is not available offline.");

        // Blank optional texts become null, which skips the length checks through the
        // null-conditional comparison.
        string? description = string.IsNullOrWhiteSpace(model.Description)
            ? null
            : model.Description.Trim();

        if (description?.Length > 500)
            return ExpenseValidationResult.Fail("Description cannot exceed 500 characters.");

        string? reference = string.IsNullOrWhiteSpace(model.ReferenceNumber)
            ? null
            : model.ReferenceNumber.Trim();

        if (reference?.Length > 50)
            return ExpenseValidationResult.Fail("Reference Note cannot exceed 50 characters.");

        // With no splits, the whole model amount is treated as one Cash payment; a zero amount
        // then fails the split amount check.
        List<ExpensePaymentSplitEditModel> rawSplits = model.PaymentSplits ?? [];

        if (rawSplits.Count == 0)
        {
            rawSplits =
            [
                new ExpensePaymentSplitEditModel
                {
                    PaymentMethodName = "Cash",
                    Amount = model.Amount
                }
            ];
        }

        // Duplicate detection ignores case and surrounding spaces, so "Cash" and " cash" are
        // rejected together.
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        List<ExpensePaymentSplitEditModel> splits = [];

        foreach (ExpensePaymentSplitEditModel split in rawSplits)
        {
            string name = (split.PaymentMethodName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(name))
                return ExpenseValidationResult.Fail("Payment Method is required.");

            if (!names.Add(name))
                return ExpenseValidationResult.Fail("The same Payment Method cannot be selected more than once.");

            if (split.Amount <= 0m)
                return ExpenseValidationResult.Fail("Every selected Payment Method needs an amount greater than 0.");

            int? bankId = null;

            // Bank Transfer splits need a positive account id that exists in the local bank
            // account cache; other methods always get a null BankAccountId.
            if (IsBankTransferType(name))
            {
                if (split.BankAccountId == null || split.BankAccountId.Value <= 0)
                    return ExpenseValidationResult.Fail("Please select a Bank Account for the Bank Transfer amount.");

                int bankExists = await db.Table<LocalBankAccount>()
                    .Where(x => x.ServerId == split.BankAccountId.Value)
                    .CountAsync();

                if (bankExists == 0)
                    return ExpenseValidationResult.Fail("Selected Bank Account is not available offline.");

                bankId = split.BankAccountId.Value;
            }

            // Each split is stored with its trimmed name and its amount rounded to two decimals.
            splits.Add(new ExpensePaymentSplitEditModel
            {
                PaymentMethodName = name,
                Amount = RoundMoney(split.Amount),
                BankAccountId = bankId
            });
        }

        // The expense amount is the sum of the rounded splits, and the model's own Amount is
        // ignored. For example, 10.005 and 5 round to 10.01 and 5, giving 15.01.
        decimal amount = RoundMoney(splits.Sum(x => x.Amount));

        if (amount <= 0m)
            return ExpenseValidationResult.Fail("Amount must be greater than zero.");

        // Split names are joined into one label that must fit in 20 characters. "Cash, Bank
        // Transfer" is 19 characters, so most three-method combinations are rejected.
        string paymentMethod = string.Join(
            ", ",
            splits.Select(x => x.PaymentMethodName));

        if (paymentMethod.Length > 20)
            return ExpenseValidationResult.Fail("Selected Payment Methods exceed the supported Expense payment label length.");

        // The first Bank Transfer split's account fills the single BankId column; the value is
        // null when there is no such split.
        int? legacyBankId = splits
            .FirstOrDefault(x => IsBankTransferType(x.PaymentMethodName))
            ?.BankAccountId;

        return ExpenseValidationResult.Ok(
            title,
            description,
            reference,
            amount,
            paymentMethod,
            legacyBankId,
            splits);
    }

    private async Task<SyncQueueItem?> FindQueueAsync(SQLite.SQLiteAsyncConnection db, string localId)
    {
        // Loads every Expense queue item and matches on the LocalId inside the payload, because
        // the queue has no column for it. The first match in returned order wins.
        List<SyncQueueItem> operations = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync();

        foreach (SyncQueueItem op in operations)
        {
            // Only Pending and NeedsReview items count. Items with any other status are not
            // matched, so the caller inserts a new item instead.
            if (op.Status != "Pending" && op.Status != "NeedsReview")
                continue;

            try
            {
                // Payloads that fail to deserialize are skipped rather than stopping the search.
                ExpensePendingPayload? payload = JsonSerializer.Deserialize<ExpensePendingPayload>(op.PayloadJson);

                if (string.Equals(payload?.LocalId, localId, StringComparison.Ordinal))
                    return op;
            }
            catch
            {
                // Ignore corrupted queue payloads.
            }
        }

        return null;
    }

    private static ExpensePendingPayload BuildPendingPayload(LocalExpense row)
    {
        List<ExpensePaymentSplitEditModel> splits;

        try
        {
            // Splits are read back from the row's JSON; a null or malformed value gives an empty
            // split list in the payload.
            splits = JsonSerializer.Deserialize<List<ExpensePaymentSplitEditModel>>(row.PaymentSplitsJson) ?? [];
        }
        catch
        {
            splits = [];
        }

        return new ExpensePendingPayload
        {
            LocalId = row.LocalId,
            ServerId = row.ServerId,
            BaseServerVersion = row.LastChangedTicks,
            ExpenseTitle = row.ExpenseTitle,
            Amount = row.Amount,
            ExpenseDate = row.ExpenseDate,
            ExpCategoryId = row.ExpCategoryId,
            StoreId = row.StoreId,
            Description = row.Description,
            ReferenceNumber = row.ReferenceNumber,
            IsDeletedLocally = row.IsDeletedLocally,
            PaymentSplits = splits.Select(x => new ExpensePendingPaymentSplit
            {
                PaymentMethodName = x.PaymentMethodName,
                Amount = x.Amount,
                BankAccountId = x.BankAccountId
            }).ToList()
        };
    }

    private static List<ExpensePaymentSplitEditModel> ParsePaymentSplits(LocalExpense row)
    {
        try
        {
            List<ExpensePaymentSplitEditModel>? parsed = JsonSerializer.Deserialize<List<ExpensePaymentSplitEditModel>>(row.PaymentSplitsJson);

            // Stored JSON with at least one split wins; a null, empty or malformed value falls
            // through to the older columns.
            if (parsed != null && parsed.Count > 0)
                return parsed;
        }
        catch
        {
            // Fall through to legacy single payment.
        }

        // A blank legacy label is treated as Cash; otherwise the comma-separated label is split,
        // trimmed and emptied of blank parts.
        string[] legacyNames = string.IsNullOrWhiteSpace(row.PaymentMethod)
            ? ["Cash"]
            : row.PaymentMethod
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();

        // A single legacy method takes the full amount, and it takes the stored BankId only if it
        // is a Bank Transfer. For example, "Bank Transfer" with amount 50 gives one split of 50
        // with that bank id.
        if (legacyNames.Length == 1)
        {
            return
            [
                new ExpensePaymentSplitEditModel
                {
                    PaymentMethodName = legacyNames[0],
                    Amount = row.Amount,
                    BankAccountId = IsBankTransferType(legacyNames[0]) ? row.BankId : null
                }
            ];
        }

        // With several names, or none left after trimming, one combined split is returned. For
        // example, "Cash, Card" with amount 50 gives one split named "Cash, Card" for 50, keeping
        // BankId, because the amount per method cannot be recovered.
        return
        [
            new ExpensePaymentSplitEditModel
            {
                PaymentMethodName = string.Join(", ", legacyNames),
                Amount = row.Amount,
                BankAccountId = row.BankId
            }
        ];
    }

    private string CurrentUserDisplayName()
    {
        // Prefers the session's full name, then its email, and otherwise returns "Unknown".
        if (string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
        {
            return string.IsNullOrWhiteSpace(_authSession.Current?.Email)
                ? "Unknown"
                : _authSession.Current.Email;
        }

        return _authSession.Current.FullName;
    }

    private static bool IsBankTransferType(string? name)
    {
        // Matches after removing spaces and lowercasing, so "Bank Transfer" and "banktransfer"
        // both match, while "Bank-Transfer" does not.
        string normalized = (name ?? string.Empty)
            .Replace(" ", string.Empty)
            .Trim()
            .ToLowerInvariant();

        return normalized == "banktransfer";
    }

    private static decimal RoundMoney(decimal value)
    {
        // Rounds half away from zero to cents. For example, 2.345 becomes 2.35 and -2.345 becomes
        // -2.35.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Carries either a failure message or the normalized values that SaveAsync copies onto the
    /// row.
    /// </summary>
    private sealed class ExpenseValidationResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public string ExpenseTitle { get; init; } = string.Empty;
        public string? Description { get; init; }
        public string? ReferenceNumber { get; init; }
        public decimal Amount { get; init; }
        public string PaymentMethod { get; init; } = string.Empty;
        public int? BankId { get; init; }
        /// <summary>
        /// Splits are already trimmed, rounded and bank-checked when stored here.
        /// </summary>
        public List<ExpensePaymentSplitEditModel> Splits { get; init; } = [];

        public static ExpenseValidationResult Ok(
            string title,
            string? description,
            string? referenceNumber,
            decimal amount,
            string paymentMethod,
            int? bankId,
            List<ExpensePaymentSplitEditModel> splits)
        {
            return new ExpenseValidationResult
            {
                Success = true,
                ExpenseTitle = title,
                Description = description,
                ReferenceNumber = referenceNumber,
                Amount = amount,
                PaymentMethod = paymentMethod,
                BankId = bankId,
                Splits = splits
            };
        }

        public static ExpenseValidationResult Fail(string message)
        {
            // A failure sets only the message; every other value stays at its default, and callers
            // read Success first.
            return new ExpenseValidationResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
