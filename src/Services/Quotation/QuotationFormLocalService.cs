/*
 * Prepares the quotation form from the device's local database and turns each save into local rows
 * plus a queued sync operation. A new form starts with defaults taken from the signed-in user. An
 * edit form reads the stored header and lines and adds placeholder options for any customer, store
 * or bank account it refers to that is no longer stored locally. A save normalizes and checks the
 * model, then looks for a queue entry it can reuse. It builds new header, line and payload values,
 * writes them together, and finally copies the resulting ids back into the model the form keeps
 * using.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Quotation;

/// <summary>
/// Loads and saves the quotation form on the device. Each save writes the quotation with its lines
/// and one queued "Quotation" operation in a single transaction.
/// </summary>
public sealed class QuotationFormLocalService
{
    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;

    public QuotationFormLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// The new model is dated today, has status "Sent" and names the signed-in user as creator. Its
    /// single line has quantity 1. The customer list here has no search or selection, so it holds
    /// the first 50 customers by name.
    /// </summary>
    public async Task<QuotationFormLoadResult> LoadCreateAsync()
    {
        var model = new QuotationEditModel
        {
            QuotationDate = DateTime.Today,
            QuotationStatus = "Sent",
            CreatedbyUserId = _authSession.UserId,
            CreatedbyName = CurrentUserDisplayName(),
            Details =
            [
                new QuotationEditLineModel
                {
                    Quantity = 1
                }
            ]
        };

        // The three option lists are loaded one after another on the same connection.
        return QuotationFormLoadResult.Ok(
            model,
            await LoadCustomersAsync(),
            await LoadStoresAsync(),
            await LoadBankAccountsAsync());
    }

    /// <summary>
    /// Fails for a blank id or for a quotation that is missing or marked deleted on the device.
    /// Otherwise it returns the stored values together with the option lists.
    /// </summary>
    public async Task<QuotationFormLoadResult> LoadEditAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return QuotationFormLoadResult.Fail("Invalid Quotation.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        var quotation = await db.Table<LocalQuotation>()
            .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (quotation == null)
        {
            return QuotationFormLoadResult.Fail("Quotation was not found locally.");
        }

        // Ordering by rowid returns lines in insertion order. Because every save deletes the lines
        // and inserts them again in form order, this restores the order the user last saved.
        var details = await db.QueryAsync<LocalQuotationDetail>(
            """
            SELECT *
            FROM QuotationDetails
            WHERE QuotationLocalId = ?
            ORDER BY rowid
            """,
            quotation.LocalId);

        // Passing the quotation's customer as selectedId puts that customer first and lets it
        // match whatever the search is, so it stays in the list even beyond the 50-row limit.
        var customers = await LoadCustomersAsync(selectedId: quotation.CustomerId);
        var stores = await LoadStoresAsync();
        var bankAccounts = await LoadBankAccountsAsync();

        // A customer, store or bank account on the quotation may be missing locally. It is kept as
        // an unavailable option so the form still shows the current selection.
        AddMissingOption(customers, quotation.CustomerId, $"Customer #{quotation.CustomerId}");
        AddMissingOption(stores, quotation.StoreId, $"Store #{quotation.StoreId}");
        AddMissingOption(bankAccounts, quotation.BankAccountId, $"Bank Account #{quotation.BankAccountId}");

        // BaseServerVersion comes from the stored LastChangedTicks. SaveAsync later reads the same
        // column again from the header rather than from this model.
        var model = new QuotationEditModel
        {
            LocalId = quotation.LocalId,
            ServerId = quotation.ServerId,
            BaseServerVersion = quotation.LastChangedTicks,
            QuotationDate = quotation.QuotationDate,
            CustomerId = quotation.CustomerId,
            StoreId = quotation.StoreId,
            OrderTax = quotation.OrderTax,
            Discount = quotation.Discount,
            ShippingCost = quotation.ShippingCost,
            TotalCost = quotation.TotalCost,
            ExpirationDate = quotation.ExpirationDate,
            QuotationStatus = quotation.QuotationStatus,
            PaymentType = quotation.PaymentType,
            BankAccountId = quotation.BankAccountId,
            Note = quotation.Note,
            CreatedbyUserId = quotation.CreatedbyUserId,
            CreatedbyName = quotation.CreatedbyName,
            Details = details.Select(x => new QuotationEditLineModel
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                ProductName = x.ProductName,
                SerialNo = x.SerialNo,
                NetUnitPrice = x.NetUnitPrice,
                Quantity = x.Quantity,
                LineDiscount = x.LineDiscount,
                Tax = x.Tax,
                Subtotal = x.Subtotal
            }).ToList()
        };

        // A form always has at least one editable line, as a new quotation does.
        if (model.Details.Count == 0)
        {
            model.Details.Add(new QuotationEditLineModel
            {
                Quantity = 1
            });
        }

        // Runs after any blank line is added, so the helper works on the final list of lines.
        QuotationCalculationHelper.Recalculate(model);

        return QuotationFormLoadResult.Ok(model, customers, stores, bankAccounts);
    }

    /// <summary>
    /// The checks run in a fixed order, and each failure returns a message before anything is
    /// written. That order is: null model, unknown LocalId, no customer, customer not stored
    /// locally, validation, then a queue entry that was already attempted. All writes happen in the
    /// single transaction near the end.
    /// </summary>
    public async Task<QuotationSaveResult> SaveAsync(QuotationEditModel model)
    {
        if (model == null)
        {
            return QuotationSaveResult.Fail("Invalid Quotation data.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        LocalQuotation? existing = null;

        // A blank LocalId means a new quotation. A LocalId that is not blank must match a stored
        // row that is not deleted.
        if (!string.IsNullOrWhiteSpace(model.LocalId))
        {
            existing = await db.Table<LocalQuotation>()
                .Where(x => x.LocalId == model.LocalId && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

            if (existing == null)
            {
                return QuotationSaveResult.Fail("Quotation was not found locally.");
            }
        }

        // CustomerId 0 means no customer was chosen. The lookup matches on ServerId, so only
        // customers that carry that server id in local storage are accepted.
        if (model.CustomerId == 0)
        {
            return QuotationSaveResult.Fail("Customer is required.");
        }

        var customer = await db.Table<LocalCustomer>()
            .Where(x => x.ServerId == model.CustomerId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (customer == null)
        {
            return QuotationSaveResult.Fail("Selected Customer is not available locally.");
        }

        // A null status becomes an empty string. A PaymentType or Note that is blank becomes null;
        // otherwise it is trimmed.
        model.QuotationStatus = model.QuotationStatus?.Trim() ?? string.Empty;
        model.PaymentType = CleanOptional(model.PaymentType);
        model.Note = CleanOptional(model.Note);

        foreach (var detail in model.Details)
        {
            detail.ProductName = detail.ProductName?.Trim() ?? string.Empty;
            detail.SerialNo = CleanOptional(detail.SerialNo);
        }

        // Lines whose product name is empty after trimming are dropped, so blank rows left in the
        // form never reach storage. Validate recalculates the totals over the remaining lines.
        model.Details = model.Details.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)).ToList();

        var validationError = QuotationCalculationHelper.Validate(model);

        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return QuotationSaveResult.Fail(validationError);
        }

        // A new quotation gets a GUID in "N" format, which is 32 hex digits without hyphens. The
        // queue search and the lines both use this id.
        var localId = existing?.LocalId ?? Guid.NewGuid().ToString("N");

        // Only Pending and NeedsReview entries can be reused, and the first one whose payload
        // LocalId matches wins.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Quotation")
            .ToListAsync();
        SyncQueueItem? existingQueue = null;

        foreach (var queueItem in queueItems)
        {
            if (queueItem.Status != "Pending" && queueItem.Status != "NeedsReview")
            {
                continue;
            }

            try
            {
                // The default serializer options are used here and in Serialize below. So payloads
                // are read with the same property names they were written with.
                var queuedPayload = JsonSerializer.Deserialize<QuotationPendingPayload>(queueItem.PayloadJson);

                if (queuedPayload != null && string.Equals(queuedPayload.LocalId, localId, StringComparison.Ordinal))
                {
                    existingQueue = queueItem;
                    break;
                }
            }
            catch
            {
            }
        }

        // A Pending entry that has already been attempted may be in flight to the server, so
        // editing it is refused. A NeedsReview entry is reset and resubmitted below.
        if (existingQueue != null &&
            existingQueue.AttemptCount > 0 &&
            !string.Equals(existingQueue.Status, "NeedsReview", StringComparison.Ordinal))
        {
            // Example: a Pending entry with AttemptCount 2 is refused. A Pending entry with
            // AttemptCount 0 is reused. A NeedsReview entry with AttemptCount 3 is reused and its
            // count goes back to 0.
            return QuotationSaveResult.Fail(
                "This Quotation has a previously attempted synchronization. Synchronize it before editing.");
        }

        // An existing header is updated in place, so it keeps its LocalId, ServerId,
        // LastChangedTicks, AddedDateTime and creator. On create, the creator comes from the
        // model, which LoadCreateAsync filled from the session.
        var header = existing ?? new LocalQuotation
        {
            LocalId = localId,
            ServerId = null,
            LastChangedTicks = 0,
            AddedDateTime = DateTime.Now,
            CreatedbyUserId = model.CreatedbyUserId,
            CreatedbyName = model.CreatedbyName,
            IsDeletedLocally = false
        };

        header.QuotationDate = model.QuotationDate;
        header.CustomerId = model.CustomerId;
        header.StoreId = model.StoreId;
        header.OrderTax = model.OrderTax;
        header.Discount = model.Discount;
        header.ShippingCost = model.ShippingCost;
        header.TotalCost = model.TotalCost;
        header.QuotationStatus = model.QuotationStatus;
        header.ExpirationDate = model.ExpirationDate;
        header.PaymentType = model.PaymentType;
        header.BankAccountId = model.BankAccountId;
        header.Note = model.Note;
        // UpdatedDateTime stays null on create, so "never edited" can be told apart from "edited".
        header.UpdatedDateTime = existing == null ? null : DateTime.Now;
        // The row was only found if it was not deleted, so this keeps the flag cleared on both
        // insert and update.
        header.IsDeletedLocally = false;

        // Every save replaces all line rows with new rows, as the delivery note form does.
        var localDetails = model.Details.Select(x => new LocalQuotationDetail
        {
            LocalId = Guid.NewGuid().ToString("N"),
            ServerId = null,
            QuotationLocalId = localId,
            ProductName = x.ProductName,
            SerialNo = x.SerialNo,
            NetUnitPrice = x.NetUnitPrice,
            Quantity = x.Quantity,
            LineDiscount = x.LineDiscount,
            Tax = x.Tax,
            Subtotal = x.Subtotal
        }).ToList();

        // BaseServerVersion is 0 for a quotation the server has never seen, otherwise the stored
        // LastChangedTicks.
        var payload = new QuotationPendingPayload
        {
            LocalId = localId,
            ServerId = header.ServerId,
            BaseServerVersion = header.ServerId == null ? 0 : header.LastChangedTicks,
            QuotationDate = header.QuotationDate,
            CustomerId = header.CustomerId,
            StoreId = header.StoreId,
            OrderTax = header.OrderTax,
            Discount = header.Discount,
            ShippingCost = header.ShippingCost,
            TotalCost = header.TotalCost,
            ExpirationDate = header.ExpirationDate,
            QuotationStatus = header.QuotationStatus,
            PaymentType = header.PaymentType,
            BankAccountId = header.BankAccountId,
            Note = header.Note,
            Details = localDetails.Select(x => new QuotationPendingDetail
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                ProductName = x.ProductName,
                SerialNo = x.SerialNo,
                NetUnitPrice = x.NetUnitPrice,
                Quantity = x.Quantity,
                LineDiscount = x.LineDiscount,
                Tax = x.Tax,
                Subtotal = x.Subtotal
            }).ToList()
        };

        // The payload holds the already trimmed header values and the newly generated line ids.
        // The queue therefore carries exactly what is stored locally.
        var payloadJson = JsonSerializer.Serialize(payload);
        // The operation is an Update only once the server has assigned an id. Edits to a
        // quotation not yet synced remain a Create.
        var operationType = header.ServerId == null ? "Create" : "Update";

        // Inside one transaction, an exception in any step rolls back the header, the lines and
        // the queue change together. The previous local state then stays intact.
        await db.RunInTransactionAsync(connection =>
        {
            if (existing == null)
            {
                connection.Insert(header);
            }
            else
            {
                connection.Update(header);
            }

            // For a new quotation this deletes nothing. For an edit it removes the lines of the
            // previous save before the new ones are inserted.
            connection.Execute(
                """
                DELETE FROM QuotationDetails
                WHERE QuotationLocalId = ?
                """,
                localId);

            foreach (var detail in localDetails)
            {
                connection.Insert(detail);
            }

            // Reusing the matched queue entry keeps a single pending operation per quotation.
            if (existingQueue != null)
            {
                // The entry is reset to a fresh Pending state with no attempts, so it is sent
                // again as if it were new. Its operation type is recomputed from the current
                // ServerId.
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
                // A new entry is added when no Pending or NeedsReview entry carries this
                // quotation's LocalId.
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = "Quotation",
                    OperationType = operationType,
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    LastError = null,
                    LastAttemptAtUtc = null,
                    CreatedAtUtc = DateTime.UtcNow
                });
            }
        });

        // The model is updated only after the transaction returns, so a later save from the same
        // form edits this quotation instead of creating a second one.
        model.LocalId = localId;
        model.ServerId = header.ServerId;
        model.BaseServerVersion = header.LastChangedTicks;

        return QuotationSaveResult.Ok(localId, operationType);
    }

    /// <summary>
    /// Exposes the customer lookup to the form's search box with the same defaults and limits.
    /// </summary>
    public async Task<List<QuotationFormOption>> SearchCustomersAsync(
        string? search,
        int? selectedId = null,
        int take = 50)
    {
        return await LoadCustomersAsync(search, selectedId, take);
    }

    /// <summary>
    /// The selected customer is sorted first so that it stays visible when the search narrows the
    /// list. Between 1 and 100 rows are returned.
    /// </summary>
    private async Task<List<QuotationFormOption>> LoadCustomersAsync(
        string? search = null,
        int? selectedId = null,
        int take = 50)
    {
        var db = await _localDatabase.GetConnectionAsync();
        search = search?.Trim();
        // Example: take 0 becomes 1 and take 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        // Example: search " ann " becomes "%ann%". With no search the pattern is empty, the first
        // condition in the query holds, and every customer that is not deleted matches.
        var pattern = string.IsNullOrWhiteSpace(search)
            ? string.Empty
            : "%" + search + "%";

        // Each option's text is the name, or "Name - Phone" when a phone number is stored. Name
        // and phone are matched without regard to case.
        return await db.QueryAsync<QuotationFormOption>(
            """
            SELECT ServerId AS Id,
                   CASE
                       WHEN COALESCE(PhoneNumber, '') = '' THEN Name
                       ELSE Name || ' - ' || PhoneNumber
                   END AS Text
            FROM Customers
            WHERE IsDeletedLocally = 0
              AND (? = ''
                   OR Name LIKE ? COLLATE NOCASE
                   OR COALESCE(PhoneNumber, '') LIKE ? COLLATE NOCASE
                   OR ServerId = ?)
            ORDER BY CASE WHEN ServerId = ? THEN 0 ELSE 1 END,
                     Name
            LIMIT ?
            """,
            pattern,
            pattern,
            pattern,
            selectedId ?? 0,
            selectedId ?? 0,
            take);
    }

    /// <summary>
    /// Every stored store is returned, sorted by name without regard to case.
    /// </summary>
    private async Task<List<QuotationFormOption>> LoadStoresAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return (await db.Table<LocalStore>().ToListAsync())
            .OrderBy(x => x.StoreName, StringComparer.OrdinalIgnoreCase)
            .Select(x => new QuotationFormOption { Id = x.ServerId, Text = x.StoreName })
            .ToList();
    }

    /// <summary>
    /// Accounts are sorted by Name but displayed with DisplayName.
    /// </summary>
    private async Task<List<QuotationFormOption>> LoadBankAccountsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return (await db.Table<LocalBankAccount>().ToListAsync())
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => new QuotationFormOption { Id = x.ServerId, Text = x.DisplayName })
            .ToList();
    }

    /// <summary>
    /// An id of 0 means nothing is selected, so no placeholder is added. A placeholder is added
    /// only when the id is missing from the list and is marked unavailable.
    /// </summary>
    private static void AddMissingOption(List<QuotationFormOption> options, int id, string text)
    {
        if (id != 0 && !options.Any(x => x.Id == id))
        {
            options.Add(new QuotationFormOption { Id = id, Text = text, IsAvailable = false });
        }
    }

    /// <summary>
    /// Falls back from the full name to the email, and then to "Unknown" when neither is set or
    /// there is no session.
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
    /// Example: "  cash " becomes "cash". An empty string or one made only of spaces becomes null.
    /// </summary>
    private static string? CleanOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}
