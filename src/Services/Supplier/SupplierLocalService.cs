/*
 * Keeps suppliers in the local SQLite store and records each save, and each delete of a
 * server-known supplier, as a pending item in a shared sync queue for later upload. The list and
 * edit reads join supplier rows with balance rows in memory. The two write methods run under one
 * semaphore, so validation, duplicate checks and the choice of a temporary key all see a stable
 * table. New suppliers get negative keys; positive keys are server ids. Queue items are matched
 * back to a supplier by deserializing their JSON payload and comparing its LocalKey.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Supplier;

public sealed class SupplierLocalService
{
    /// <summary>
    /// Tag written into each queue item this class creates. It is also used to pick out this
    /// module's items and to skip them when looking for dependencies from other modules.
    /// </summary>
    private const string ModuleName = "Supplier";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Lock shared by SaveAsync and DeleteAsync, so only one write runs at a time. Without it, two
    /// concurrent new saves could compute the same negative key. The read methods do not take it.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SupplierLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Out-of-range inputs are clamped: page 0 becomes 1, pageSize 0 or -5 becomes 10, and 250
    /// becomes 100. All non-deleted suppliers are loaded and then filtered, sorted and paged in
    /// memory.
    /// </summary>
    public async Task<SupplierPagedResult> GetPagedListAsync(int page, int pageSize = 10, string? search = null)
    {
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        var suppliers = await db.Table<LocalSupplier>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        var balances = await db.Table<LocalSupplierBalance>().ToListAsync();
        // The shown balance is the server balance plus the unsynced local change, e.g. 100 + (-30)
        // = 70. ToDictionary throws if two balance rows share a SupplierId.
        var balanceMap = balances.ToDictionary(x => x.SupplierId, x => x.ServerBalance + x.PendingDelta);

        // TotalCount is taken before the search filter and FilteredCount after it, so the UI can
        // show both.
        var totalCount = suppliers.Count;
        IEnumerable<LocalSupplier> query = suppliers;

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            // Case-insensitive substring match on name, email or phone. A supplier with a null
            // email can still match on name or phone.
            query = query.Where(x =>
                x.Name.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                (x.Email?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false) ||
                x.PhoneNumber.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        // Sorts by lowest balance first, treating a supplier with no balance row as 0. Ties break
        // by name, then by larger ServerId first, so page boundaries stay consistent between
        // calls.
        var filtered = query
            .OrderBy(x => balanceMap.GetValueOrDefault(x.ServerId, 0m))
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.ServerId)
            .ToList();

        var filteredCount = filtered.Count;
        // At least one page is reported even with no matches. For example, 23 matches at size 10
        // gives Ceiling(2.3) = 3 pages.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
        // A page past the end is pulled back to the last page, e.g. page 5 of 3 returns page 3.
        // With no matches, page 1 yields an empty item list.
        if (page > totalPages)
        {
            page = totalPages;
        }

        var items = filtered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new SupplierListItem
            {
                ServerId = x.ServerId,
                Name = x.Name,
                Email = x.Email,
                PhoneNumber = x.PhoneNumber,
                Balance = balanceMap.GetValueOrDefault(x.ServerId, 0m),
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime
            })
            .ToList();

        return new SupplierPagedResult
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
    /// Returns null when the key is unknown or the supplier is marked deleted locally.
    /// </summary>
    public async Task<SupplierEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == serverId && x.IsDeletedLocally == false).FirstOrDefaultAsync();
        if (supplier is null)
        {
            return null;
        }

        return new SupplierEditModel
        {
            ServerId = supplier.ServerId,
            Name = supplier.Name,
            Email = supplier.Email,
            PhoneNumber = supplier.PhoneNumber,
            Country = supplier.Country,
            City = supplier.City,
            Address = supplier.Address,
            BankName = supplier.BankName,
            AccountNo = supplier.AccountNo,
            AccountName = supplier.AccountName
        };
    }

    /// <summary>
    /// A model ServerId of 0 means create; any other value edits that supplier. Validation returns
    /// on the first failing rule. On success, the supplier row and its queue item are written
    /// together.
    /// </summary>
    public async Task<SupplierSaveResult> SaveAsync(SupplierEditModel model)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Nulls become empty strings, so the required-field checks below reject them. A blank
            // email becomes null, which makes the email optional.
            var name = model.Name?.Trim() ?? string.Empty;
            var phone = model.PhoneNumber?.Trim() ?? string.Empty;
            var email = string.IsNullOrWhiteSpace(model.Email) ? null : model.Email.Trim();
            var address = model.Address?.Trim() ?? string.Empty;
            var bankName = model.BankName?.Trim() ?? string.Empty;
            var accountNo = model.AccountNo?.Trim() ?? string.Empty;
            var accountName = model.AccountName?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                return SupplierSaveResult.Fail("Supplier Name is required.");
            }

            if (string.IsNullOrWhiteSpace(phone))
            {
                return SupplierSaveResult.Fail("Phone Number is required.");
            }

            // Format check uses the DataAnnotations PhoneAttribute on the trimmed value.
            if (!new PhoneAttribute().IsValid(phone))
            {
                return SupplierSaveResult.Fail("Invalid Phone Number.");
            }

            if (email is not null && !new EmailAddressAttribute().IsValid(email))
            {
                return SupplierSaveResult.Fail("Invalid Email Address.");
            }

            if (string.IsNullOrWhiteSpace(address))
            {
                return SupplierSaveResult.Fail("Address is required.");
            }

            if (string.IsNullOrWhiteSpace(bankName))
            {
                return SupplierSaveResult.Fail("Bank Name is required.");
            }

            if (string.IsNullOrWhiteSpace(accountNo))
            {
                return SupplierSaveResult.Fail("Account Number is required.");
            }

            if (string.IsNullOrWhiteSpace(accountName))
            {
                return SupplierSaveResult.Fail("Account Name is required.");
            }

            // Loads every row, including ones marked deleted. Those rows are skipped in the
            // duplicate checks but still count when picking a new key.
            var allSuppliers = await db.Table<LocalSupplier>().ToListAsync();
            // Name must be unique among live suppliers, ignoring case and surrounding spaces. The
            // supplier being edited is excluded so it can keep its own name.
            if (allSuppliers.Any(supplier =>
                    !supplier.IsDeletedLocally &&
                    supplier.ServerId != model.ServerId &&
                    string.Equals(supplier.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return SupplierSaveResult.Fail("Supplier with this Name already exists.");
            }

            if (email is not null && allSuppliers.Any(supplier =>
                    !supplier.IsDeletedLocally &&
                    supplier.ServerId != model.ServerId &&
                    string.Equals(supplier.Email?.Trim(), email, StringComparison.OrdinalIgnoreCase)))
            {
                return SupplierSaveResult.Fail("Supplier with this Email already exists.");
            }

            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;

            LocalSupplier supplier;
            if (isNew)
            {
                // Temporary keys count down below the smallest existing key: if the minimum is -3
                // the new key is -4; with no rows or only positive keys it is -1.
                var minId = allSuppliers.Count == 0 ? 0 : allSuppliers.Min(x => x.ServerId);
                var localKey = minId < 0 ? minId - 1 : -1;
                supplier = new LocalSupplier
                {
                    ServerId = localKey,
                    OpeningBalance = 0m,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A missing or locally deleted supplier falls back to an empty object, which the
                // ServerId check below turns into a failure.
                supplier = allSuppliers.FirstOrDefault(x => x.ServerId == model.ServerId && x.IsDeletedLocally == false) ?? new LocalSupplier();
                if (supplier.ServerId == 0)
                {
                    return SupplierSaveResult.Fail("Supplier not found.");
                }

                var existing = await FindSupplierQueueAsync(db, supplier.ServerId);
                existingQueue = existing;
                // An edit is refused while a pending upload has already been tried, so an
                // in-flight payload is not rewritten.
                if (existing is not null && existing.Status == "Pending" && existing.AttemptCount > 0)
                {
                    return SupplierSaveResult.Fail("This Supplier has a previously attempted sync. Synchronize it first, then edit it.");
                }

                // An edit stamps the current user into the Added fields as well as setting
                // UpdatedDateTime.
                supplier.UpdatedDateTime = DateTime.Now;
                supplier.AddedById = _authSession.UserId;
                supplier.AddedByName = CurrentUserDisplayName();
            }

            supplier.Name = name;
            supplier.Email = email;
            supplier.PhoneNumber = phone;
            // Country and City are optional and stored as null when blank.
            supplier.Country = NullIfWhiteSpace(model.Country);
            supplier.City = NullIfWhiteSpace(model.City);
            supplier.Address = address;
            supplier.BankName = bankName;
            supplier.AccountNo = accountNo;
            supplier.AccountName = accountName;
            supplier.IsDeletedLocally = false;

            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(supplier));
            // A negative key still means Create on edits, e.g. editing supplier -2 before any sync
            // queues a Create carrying the new data.
            var operationType = supplier.ServerId < 0 ? "Create" : "Update";
            // A conflicted item is deleted and replaced by a fresh one instead of being patched in
            // place.
            var replaceNeedsReviewQueue = existingQueue?.Status == "NeedsReview";

            // Runs in one transaction, so the supplier row, its balance row and the queue change
            // either all commit or none do.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(supplier);
                    // A new supplier starts with a zero balance row, so the list shows 0 for it
                    // right away.
                    connection.Insert(new LocalSupplierBalance
                    {
                        SupplierId = supplier.ServerId,
                        ServerBalance = 0m,
                        PendingDelta = 0m,
                        LastSyncedAtUtc = DateTime.UtcNow
                    });
                }
                else
                {
                    connection.Update(supplier);
                }

                // An existing pending item is reused in place. It keeps its OperationId and gets
                // the latest payload, so each supplier has at most one pending item.
                if (existingQueue is not null && !replaceNeedsReviewQueue)
                {
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.LastAttemptAtUtc = null;
                    connection.Update(existingQueue);
                }
                else
                {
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
                }
            });

            // Returns the stored key, which is negative for a supplier that has not been synced
            // yet.
            return SupplierSaveResult.Ok(supplier.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Deleting a supplier that is already marked deleted succeeds without changing anything. The
    /// lookup therefore includes deleted rows.
    /// </summary>
    public async Task<SupplierDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var supplier = await db.Table<LocalSupplier>().Where(x => x.ServerId == serverId).FirstOrDefaultAsync();
            if (supplier is null)
            {
                return SupplierDeleteResult.Fail("Supplier not found.");
            }

            if (supplier.IsDeletedLocally)
            {
                return SupplierDeleteResult.Ok();
            }

            // Refuses deletion while a pending purchase, purchase return or supplier account entry
            // still refers to this key.
            if (await HasPendingDependencyAsync(db, serverId))
            {
                return SupplierDeleteResult.Fail("This Supplier is used by an unsynchronized transaction. Synchronize or remove that transaction first.");
            }

            var existingQueue = await FindSupplierQueueAsync(db, serverId);
            if (existingQueue is not null && string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                return SupplierDeleteResult.Fail("This Supplier has a sync conflict. Resolve synchronization before deleting it.");
            }

            if (existingQueue is not null && existingQueue.Status == "Pending" && existingQueue.AttemptCount > 0)
            {
                return SupplierDeleteResult.Fail("This Supplier has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // A negative key was never sent to the server, so the row, its balance and its queued
            // Create are removed outright and nothing is queued.
            if (serverId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    // Looks up the balance row by primary key, using the supplier key as the key
                    // value.
                    var balance = connection.Find<LocalSupplierBalance>(serverId);
                    if (balance is not null)
                    {
                        connection.Delete(balance);
                    }

                    connection.Delete(supplier);
                });

                return SupplierDeleteResult.Ok();
            }

            // A server-known supplier is only flagged, which hides it from reads until the queued
            // Delete is uploaded. The payload is built after the flag is set.
            supplier.IsDeletedLocally = true;
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(supplier));

            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(supplier);
                // Any pending Update for this supplier is dropped, so only the Delete remains
                // queued.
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

            return SupplierDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Scans this module's queue items and returns the first Pending or NeedsReview item whose
    /// payload LocalKey equals the given key. Items with other statuses, or with payloads that fail
    /// to deserialize, are skipped. Returns null when none match.
    /// </summary>
    private async Task<SyncQueueItem?> FindSupplierQueueAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        var items = await db.Table<SyncQueueItem>().Where(x => x.Module == ModuleName).ToListAsync();
        foreach (var item in items)
        {
            if (item.Status == "Pending" || item.Status == "NeedsReview")
            {
            try
            {
                    var payload = JsonSerializer.Deserialize<SupplierPendingPayload>(item.PayloadJson);
                    if (payload?.LocalKey == localKey)
                    {
                        return item;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Scans every Pending or NeedsReview item from the Purchase, PurchaseReturn and
    /// SupplierAccount modules and returns true on the first payload whose SupplierId matches.
    /// Other modules and unreadable payloads are ignored.
    /// </summary>
    private static async Task<bool> HasPendingDependencyAsync(SQLite.SQLiteAsyncConnection db, int supplierId)
    {
        var items = await db.Table<SyncQueueItem>()
            .Where(x => x.Status == "Pending" || x.Status == "NeedsReview")
            .ToListAsync();

        foreach (var item in items)
        {
            if (item.Module == ModuleName)
            {
                continue;
            }

            try
            {
                if (item.Module == "Purchase")
                {
                    var payload = JsonSerializer.Deserialize<Mirelin.Maui.Models.Purchase.PurchasePendingPayload>(item.PayloadJson);
                    if (payload?.SupplierId == supplierId)
                    {
                        return true;
                    }
                }

                if (item.Module == "PurchaseReturn")
                {
                    var payload = JsonSerializer.Deserialize<Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnPendingPayload>(item.PayloadJson);
                    if (payload?.SupplierId == supplierId)
                    {
                        return true;
                    }
                }

                if (item.Module == "SupplierAccount")
                {
                    var payload = JsonSerializer.Deserialize<SupplierAccountPendingPayload>(item.PayloadJson);
                    if (payload?.SupplierId == supplierId)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
        }

        return false;
    }

    /// <summary>
    /// LocalKey always carries the current key, while ServerId is null for temporary negative keys.
    /// BaseServerVersion comes from LastChangedTicks, which is 0 for suppliers created here.
    /// </summary>
    private static SupplierPendingPayload BuildPendingPayload(LocalSupplier supplier) =>
        new()
        {
            LocalKey = supplier.ServerId,
            ServerId = supplier.ServerId > 0 ? supplier.ServerId : null,
            BaseServerVersion = supplier.LastChangedTicks,
            Name = supplier.Name,
            Email = supplier.Email,
            PhoneNumber = supplier.PhoneNumber,
            OpeningBalance = supplier.OpeningBalance,
            Country = supplier.Country,
            City = supplier.City,
            Address = supplier.Address,
            BankName = supplier.BankName,
            AccountNo = supplier.AccountNo,
            AccountName = supplier.AccountName
        };

    /// <summary>
    /// Uses the user's full name, then their email, then "Unknown" when both are blank or no user
    /// is signed in.
    /// </summary>
    private string CurrentUserDisplayName() => string.IsNullOrWhiteSpace(_authSession.Current?.FullName)
        ? (string.IsNullOrWhiteSpace(_authSession.Current?.Email) ? "Unknown" : _authSession.Current!.Email)
        : _authSession.Current!.FullName;

    /// <summary>
    /// Trims non-blank text and turns blank or null text into null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
