/*
 * Keeps customers in the local SQLite database and records every change as a queued sync operation
 * rather than sending it anywhere directly. Reads hide rows flagged as deleted locally and join
 * balances and the default setting in memory. Saves and deletes share one semaphore, validate the
 * input, then write the customer row, its balance row and a SyncQueueItem in a single transaction.
 * Customers not yet known to the server carry negative keys in ServerId, and their queue entry is
 * found again by deserializing each Customer payload and matching its LocalKey. A delete is
 * refused while pending queue items of other modules still reference the customer.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Customer;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Services.Customer;

public sealed class CustomerLocalService
{
    private const string ModuleName = "Customer";
    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Held by SaveAsync and DeleteAsync so that the key scan, the duplicate checks and the queue
    /// rewrite of one write cannot interleave with another write on this instance; the read methods
    /// do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public CustomerLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    public async Task<CustomerPagedResult> GetPagedListAsync(int page, int pageSize = 10, string? search = null)
    {
        // Clamps the inputs: page below 1 becomes 1, a non-positive pageSize becomes 10 and
        // anything above 100 becomes 100, so pageSize 0 gives 10 and 250 gives 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        var customers = await db.Table<LocalCustomer>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();
        var balances = await db.Table<LocalCustomerBalance>().ToListAsync();
        var setting = await db.Table<LocalDefaultSetting>().FirstOrDefaultAsync();

        // Effective balance is ServerBalance plus PendingDelta, so 100 with a pending delta of -30
        // shows as 70. ToDictionary throws if two balance rows share a CustomerId, so one balance
        // row per customer is expected.
        var balanceMap = balances.ToDictionary(
            x => x.CustomerId,
            x => x.ServerBalance + x.PendingDelta);

        // TotalCount is taken before the search filter and counts every customer not deleted
        // locally, while FilteredCount below counts only the matches.
        var totalCount = customers.Count;
        IEnumerable<LocalCustomer> filtered = customers;
        // The trimmed search text is matched case-insensitively against name, email and phone; a
        // null email never matches.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            filtered = filtered.Where(x =>
                x.Name.Contains(value, StringComparison.OrdinalIgnoreCase)
                || (x.Email?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false)
                || x.PhoneNumber.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        // Sorts by effective balance ascending, with customers lacking a balance row treated as 0,
        // then by name, then by key descending so equal rows keep a stable order.
        var ordered = filtered
            .OrderBy(x => balanceMap.GetValueOrDefault(x.ServerId, 0))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.ServerId)
            .ToList();

        var filteredCount = ordered.Count;
        // For example 23 matches at pageSize 10 give ceil(2.3) = 3 pages; zero matches still give
        // 1 page so the clamp below has a valid target.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
        // A page past the end is pulled back to the last page, so requesting page 5 of 3 returns
        // the page 3 items and reports Page = 3.
        if (page > totalPages)
        {
            page = totalPages;
        }

        // IsDefault compares against the CustomerId of the first LocalDefaultSetting row only;
        // with no setting row no item is marked default.
        var items = ordered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new CustomerListItem
            {
                ServerId = x.ServerId,
                Name = x.Name,
                Email = x.Email,
                PhoneNumber = x.PhoneNumber,
                IDNumber = x.IDNumber,
                Balance = balanceMap.GetValueOrDefault(x.ServerId, 0),
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime,
                IsDefault = setting is not null && setting.CustomerId == x.ServerId
            })
            .ToList();

        return new CustomerPagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Returns null both for unknown keys and for customers flagged as deleted locally.
    /// </summary>
    public async Task<CustomerEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var customer = await db.Table<LocalCustomer>()
            .Where(x => x.ServerId == serverId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (customer is null)
        {
            return null;
        }

        return new CustomerEditModel
        {
            ServerId = customer.ServerId,
            Name = customer.Name,
            Email = customer.Email,
            PhoneNumber = customer.PhoneNumber,
            DOB = customer.DOB,
            Country = customer.Country,
            City = customer.City,
            IDNumber = customer.IDNumber,
            Address = customer.Address
        };
    }

    /// <summary>
    /// A model ServerId of 0 means create. The source argument only affects the payload's Source,
    /// which stays "POS" when given that value (case-insensitively) and is "Customer" otherwise.
    /// </summary>
    public async Task<CustomerSaveResult> SaveAsync(CustomerEditModel model, string source = "Customer")
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var name = model.Name?.Trim() ?? string.Empty;
            var phone = model.PhoneNumber?.Trim() ?? string.Empty;
            // A blank email is stored as null, which also skips the format check and the email
            // uniqueness check below.
            var email = string.IsNullOrWhiteSpace(model.Email) ? null : model.Email.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                return CustomerSaveResult.Fail("Name is required.");
            }

            if (string.IsNullOrWhiteSpace(phone))
            {
                return CustomerSaveResult.Fail("Phone Number is required.");
            }

            var phoneAttribute = new PhoneAttribute();
            if (!phoneAttribute.IsValid(phone))
            {
                return CustomerSaveResult.Fail("Invalid Phone Number.");
            }

            var emailAttribute = new EmailAddressAttribute();
            if (email is not null && !emailAttribute.IsValid(email))
            {
                return CustomerSaveResult.Fail("Invalid Email Address.");
            }

            // Loads every row, including locally deleted ones: these are ignored by the duplicate
            // checks but still count toward the minimum key for new customers. The record being
            // edited is excluded from the duplicate checks by its key.
            var all = await db.Table<LocalCustomer>().ToListAsync();
            if (!string.IsNullOrWhiteSpace(email) &&
                all.Any(x => !x.IsDeletedLocally
                          && x.ServerId != model.ServerId
                          && string.Equals(x.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase)))
            {
                return CustomerSaveResult.Fail("Customer with this Email already exists.");
            }

            if (all.Any(x => !x.IsDeletedLocally
                          && x.ServerId != model.ServerId
                          && string.Equals(x.PhoneNumber.Trim(), phone, StringComparison.OrdinalIgnoreCase)))
            {
                return CustomerSaveResult.Fail("Customer with this Phone Number already exists.");
            }

            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;

            LocalCustomer customer;
            if (isNew)
            {
                // New customers get a negative temporary key one below the smallest existing key,
                // or -1 when no key is negative: keys {-3, 5, 12} give -4, keys {5, 12} give -1,
                // and an empty table gives -1.
                var minKey = all.Count == 0 ? 0 : all.Min(x => x.ServerId);
                var nextKey = minKey < 0 ? minKey - 1 : -1;

                customer = new LocalCustomer
                {
                    ServerId = nextKey,
                    OpeningBalance = 0,
                    BonusBalance = 0,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A missing or deleted customer falls back to a fresh LocalCustomer, and the check
                // below relies on that instance's ServerId being 0 to report it as not found.
                customer = all.FirstOrDefault(x => x.ServerId == model.ServerId && !x.IsDeletedLocally)
                    ?? new LocalCustomer();

                if (customer.ServerId == 0)
                {
                    return CustomerSaveResult.Fail("Customer not found.");
                }

                // A Pending entry that has already been attempted blocks the edit. A Pending entry
                // with no attempts is rewritten in place further down, and a NeedsReview entry is
                // replaced.
                existingQueue = await FindCustomerQueueAsync(db, customer.ServerId);
                if (existingQueue is { Status: "Pending" } && existingQueue.AttemptCount > 0)
                {
                    return CustomerSaveResult.Fail("This Customer has a previously attempted sync. Synchronize it first, then edit it.");
                }

                customer.UpdatedDateTime = DateTime.Now;
                // Editing also overwrites AddedById and AddedByName with the current user.
                customer.AddedById = _authSession.UserId;
                customer.AddedByName = CurrentUserDisplayName();
            }

            customer.Name = name;
            customer.Email = email;
            customer.PhoneNumber = phone;
            customer.DOB = model.DOB;
            customer.Country = NullIfWhiteSpace(model.Country);
            customer.City = NullIfWhiteSpace(model.City);
            customer.IDNumber = NullIfWhiteSpace(model.IDNumber);
            customer.Address = NullIfWhiteSpace(model.Address);
            customer.IsDeletedLocally = false;

            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(customer, source));
            // An unsynced customer (negative key) stays a Create even when edited, so the single
            // queued create carries the latest fields; positive keys queue an Update.
            var operationType = customer.ServerId < 0 ? "Create" : "Update";
            var replaceNeedsReviewQueue = existingQueue?.Status == "NeedsReview";
            // The customer row, the zeroed balance row for a new customer and the queue change
            // commit or roll back together.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(customer);
                    connection.Insert(new LocalCustomerBalance
                    {
                        CustomerId = customer.ServerId,
                        ServerBalance = 0,
                        PendingDelta = 0,
                        LastSyncedAtUtc = DateTime.UtcNow
                    });
                }
                else
                {
                    connection.Update(customer);
                }

                // An unattempted Pending entry keeps its OperationId and CreatedAtUtc and just
                // receives the new payload, so each customer has one queue entry rather than one
                // per edit.
                if (existingQueue is not null && !replaceNeedsReviewQueue)
                {
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.LastAttemptAtUtc = null;
                    connection.Update(existingQueue);
                    return;
                }

                // A NeedsReview entry is dropped and replaced by a fresh Pending entry with a new
                // OperationId and zero attempts.
                if (existingQueue is not null)
                {
                    connection.Delete(existingQueue);
                }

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
            });

            // Returns the stored key, which is negative for a customer not yet synced.
            return CustomerSaveResult.Ok(customer.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Looks the customer up whatever its deletion flag; a customer already deleted locally returns
    /// success without further work.
    /// </summary>
    public async Task<CustomerDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var customer = await db.Table<LocalCustomer>()
                .Where(x => x.ServerId == serverId)
                .FirstOrDefaultAsync();

            if (customer is null)
            {
                return CustomerDeleteResult.Fail("Customer not found.");
            }

            if (customer.IsDeletedLocally)
            {
                return CustomerDeleteResult.Ok();
            }

            // The customer referenced by the default setting cannot be deleted.
            var setting = await db.Table<LocalDefaultSetting>().FirstOrDefaultAsync();
            if (setting is not null && setting.CustomerId == serverId)
            {
                return CustomerDeleteResult.Fail("This customer is set as Default and cannot be deleted.");
            }

            if (await HasPendingDependencyAsync(db, serverId))
            {
                return CustomerDeleteResult.Fail("This Customer is used by an unsynchronized transaction. Synchronize or remove that transaction first.");
            }

            // Conflicts and already attempted pending syncs must be settled before a delete is
            // queued.
            var existingQueue = await FindCustomerQueueAsync(db, serverId);

            if (existingQueue is not null && string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                return CustomerDeleteResult.Fail("This Customer has a sync conflict. Resolve synchronization before deleting it.");
            }

            if (existingQueue is { Status: "Pending", AttemptCount: > 0 })
            {
                return CustomerDeleteResult.Fail("This Customer has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // A negative key never reached the server, so its queued create, its balance row
            // (found by primary key with the same key) and the customer row are removed outright
            // and no Delete is queued.
            if (serverId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    var balance = connection.Find<LocalCustomerBalance>(serverId);
                    if (balance is not null)
                    {
                        connection.Delete(balance);
                    }

                    connection.Delete(customer);
                });

                return CustomerDeleteResult.Ok();
            }

            // Customers known to the server are soft-deleted: the flag hides them from reads, and
            // any pending unattempted entry is replaced by a Delete whose payload Source is always
            // "Customer".
            customer.IsDeletedLocally = true;
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(customer, ModuleName));
            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(customer);
                if (existingQueue is not null)
                {
                    connection.Delete(existingQueue);
                }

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

            return CustomerDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }


    /// <summary>
    /// Scans Customer-module queue items with status Pending or NeedsReview and returns the first
    /// whose payload LocalKey equals the given key; items with payloads that fail to deserialize
    /// are skipped, and null means no open entry.
    /// </summary>
    private async Task<SyncQueueItem?> FindCustomerQueueAsync(SQLiteAsyncConnection db, int localKey)
    {
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync();

        foreach (var item in queueItems)
        {
            if (item.Status != "Pending" && item.Status != "NeedsReview")
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<CustomerPendingPayload>(item.PayloadJson);
                if (payload?.LocalKey == localKey)
                {
                    return item;
                }
            }
            catch
            {
                // Ignore invalid payload
            }
        }

        return null;
    }
    /// <summary>
    /// Reports whether any Pending or NeedsReview item of another module references the customer.
    /// Each known module's payload is deserialized into its own type and its CustomerId compared;
    /// items of other modules are passed over, and a payload that fails to deserialize only skips
    /// that item.
    /// </summary>
    private static async Task<bool> HasPendingDependencyAsync(
        SQLiteAsyncConnection db,
        int customerId)
    {
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Status == "Pending" || x.Status == "NeedsReview")
            .ToListAsync();

        foreach (var item in queueItems)
        {
            if (item.Module == ModuleName)
            {
                continue;
            }

            try
            {
                if (item.Module == "Sale"
                    && JsonSerializer.Deserialize<Models.Sale.SalePendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }

                if (item.Module == "POS"
                    && JsonSerializer.Deserialize<Models.Pos.PosPendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }

                if (item.Module == "Quotation"
                    && JsonSerializer.Deserialize<Models.Quotation.QuotationPendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }

                if (item.Module == "DeliveryNote"
                    && JsonSerializer.Deserialize<Models.DeliveryNote.DeliveryNotePendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }

                if (item.Module == "SaleReturn"
                    && JsonSerializer.Deserialize<Models.SaleReturn.SaleReturnPendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }

                if (item.Module == "CustomerAccount"
                    && JsonSerializer.Deserialize<Models.Customer.CustomerAccountPendingPayload>(item.PayloadJson)?.CustomerId == customerId)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore invalid payloads and continue scanning other modules.
            }
        }

        return false;
    }

    /// <summary>
    /// LocalKey always holds the current key so FindCustomerQueueAsync can match it, while ServerId
    /// is null for keys of 0 or below. BaseServerVersion comes from LastChangedTicks, which is 0
    /// for new customers.
    /// </summary>
    private static CustomerPendingPayload BuildPendingPayload(LocalCustomer customer, string source)
    {
        return new CustomerPendingPayload
        {
            LocalKey = customer.ServerId,
            Source = string.Equals(source, "POS", StringComparison.OrdinalIgnoreCase) ? "POS" : ModuleName,
            ServerId = customer.ServerId <= 0 ? null : customer.ServerId,
            BaseServerVersion = customer.LastChangedTicks,
            Name = customer.Name,
            IDNumber = customer.IDNumber,
            Email = customer.Email,
            PhoneNumber = customer.PhoneNumber,
            OpeningBalance = customer.OpeningBalance,
            DOB = customer.DOB,
            Country = customer.Country,
            City = customer.City,
            Address = customer.Address
        };
    }

    /// <summary>
    /// Prefers the session's FullName, then its Email, and falls back to "Unknown" when both are
    /// blank or no session is present.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
        {
            return _authSession.Current.FullName;
        }

        return string.IsNullOrWhiteSpace(_authSession.Current?.Email)
            ? "Unknown"
            : _authSession.Current.Email;
    }

    /// <summary>
    /// Turns blank optional fields into null and trims the others, so "  Lyon " is stored as
    /// "Lyon".
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
