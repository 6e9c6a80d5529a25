/*
 * Backs a delivery note form from the local SQLite store, loading blank or stored notes for
 * editing and saving them offline. A save validates and normalises the edit model, then writes the
 * header, its detail lines and one sync queue entry in a single transaction, so a later
 * synchronisation step can push the change. The queue entry carries the whole note as JSON, and a
 * note is matched to its queue entry by reading each pending payload's LocalId. The customer
 * picker options come from one shared query that supports search and keeps a chosen customer at
 * the top.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;

namespace Mirelin.Maui.Services.DeliveryNote;

public sealed class DeliveryNoteFormLocalService
{
    /// <summary>
    /// Every method asks this for a connection on each call, so no connection is held between
    /// calls.
    /// </summary>
    private readonly LocalDatabase _localDatabase;

    public DeliveryNoteFormLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Starts a new note with one empty line of quantity 1 and status "Pending", so the form never
    /// opens with an empty line grid.
    /// </summary>
    public async Task<DeliveryNoteFormLoadResult> LoadCreateAsync()
    {
        var customers = await LoadCustomersAsync();

        var model = new DeliveryNoteEditModel
        {
            CreatedDate = DateTime.Now,
            DeliveryStatus = "Pending",
            Details =
            [
                new DeliveryNoteEditLineModel
                {
                    Quantity = 1
                }
            ]
        };

        return DeliveryNoteFormLoadResult.Ok(
            model,
            customers,
            DeliveryNoteCalculationHelper.AllowedStatuses);
    }

    /// <summary>
    /// Returns a failure result instead of throwing when the id is blank or the note is missing or
    /// marked deleted locally.
    /// </summary>
    public async Task<DeliveryNoteFormLoadResult> LoadEditAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return DeliveryNoteFormLoadResult.Fail("Invalid Delivery Note.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        var deliveryNote = await db.Table<LocalDeliveryNote>()
            .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (deliveryNote == null)
        {
            return DeliveryNoteFormLoadResult.Fail("Delivery Note was not found locally.");
        }

        // Ordering by rowid gives the lines back in insertion order, which SaveAsync sets by
        // deleting and reinserting every line in the model's order.
        var details = await db.QueryAsync<LocalDeliveryNoteDetail>(
            """
            SELECT *
            FROM DeliveryNoteDetails
            WHERE DeliveryNoteLocalId = ?
            ORDER BY rowid
            """,
            deliveryNote.LocalId);

        // With no search text the query lists all customers with this one first, so the stored
        // customer is in the list unless it is absent or deleted locally.
        var customers = await LoadCustomersAsync(selectedId: deliveryNote.CustomerId);

        // A placeholder option keeps the stored customer selectable, for example "Customer #42"
        // when customer 42 is not in the local list.
        if (!customers.Any(x => x.Id == deliveryNote.CustomerId))
        {
            customers.Add(new DeliveryNoteFormOption
            {
                Id = deliveryNote.CustomerId,
                Text = $"Customer #{deliveryNote.CustomerId}"
            });
        }

        var model = new DeliveryNoteEditModel
        {
            LocalId = deliveryNote.LocalId,
            ServerId = deliveryNote.ServerId,
            BaseServerVersion = deliveryNote.LastChangedTicks,
            CustomerId = deliveryNote.CustomerId,
            DeliveryLocation = deliveryNote.DeliveryLocation,
            DeliveryCharge = deliveryNote.DeliveryCharge,
            AdditionalCharges = deliveryNote.AdditionalCharges,
            HandlingCost = deliveryNote.HandlingCost,
            TotalAmount = deliveryNote.TotalAmount,
            DeliveryStatus = deliveryNote.DeliveryStatus,
            ExpectedDeliveryDate = deliveryNote.ExpectedDeliveryDate,
            PaymentMethod = deliveryNote.PaymentMethod,
            RiderName = deliveryNote.RiderName,
            RiderLicenseNumber = deliveryNote.RiderLicenseNumber,
            Remarks = deliveryNote.Remarks,
            CreatedDate = deliveryNote.CreatedDate,
            Details = details.Select(x => new DeliveryNoteEditLineModel
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                ItemName = x.ItemName,
                SerialNo = x.SerialNo,
                UnitPrice = x.UnitPrice,
                Quantity = x.Quantity,
                Discount = x.Discount,
                Tax = x.Tax,
                Subtotal = x.Subtotal
            }).ToList()
        };

        // A note saved without lines is shown with one blank line, matching the create form.
        if (model.Details.Count == 0)
        {
            model.Details.Add(new DeliveryNoteEditLineModel
            {
                Quantity = 1
            });
        }

        // Totals are recomputed from the lines instead of trusting the stored TotalAmount.
        DeliveryNoteCalculationHelper.Recalculate(model);

        return DeliveryNoteFormLoadResult.Ok(
            model,
            customers,
            DeliveryNoteCalculationHelper.AllowedStatuses);
    }

    /// <summary>
    /// Checks run in order: a stored note must still exist, a customer must be chosen and present
    /// locally, then the calculated model must validate; each failure returns a message and writes
    /// nothing.
    /// </summary>
    public async Task<DeliveryNoteSaveResult> SaveAsync(DeliveryNoteEditModel model)
    {
        if (model == null)
        {
            return DeliveryNoteSaveResult.Fail("Invalid Delivery Note data.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        LocalDeliveryNote? existing = null;

        if (!string.IsNullOrWhiteSpace(model.LocalId))
        {
            existing = await db.Table<LocalDeliveryNote>()
                .Where(x => x.LocalId == model.LocalId && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

            if (existing == null)
            {
                return DeliveryNoteSaveResult.Fail("Delivery Note was not found locally.");
            }
        }

        // Zero is the unselected customer id; it is rejected before any lookup.
        if (model.CustomerId == 0)
        {
            return DeliveryNoteSaveResult.Fail("Please select a Customer.");
        }

        // CustomerId holds the customer's server id, so the lookup is by ServerId, not by local
        // id.
        var customer = await db.Table<LocalCustomer>()
            .Where(x => x.ServerId == model.CustomerId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (customer == null)
        {
            return DeliveryNoteSaveResult.Fail("Selected Customer is not available locally.");
        }

        // Required text becomes trimmed or empty, while optional text goes through CleanOptional
        // and becomes null when blank.
        model.DeliveryLocation = model.DeliveryLocation?.Trim() ?? string.Empty;
        model.DeliveryStatus = model.DeliveryStatus?.Trim() ?? string.Empty;
        model.RiderName = CleanOptional(model.RiderName);
        model.RiderLicenseNumber = CleanOptional(model.RiderLicenseNumber);
        model.Remarks = CleanOptional(model.Remarks);

        foreach (var detail in model.Details)
        {
            detail.ItemName = detail.ItemName?.Trim() ?? string.Empty;
            detail.SerialNo = CleanOptional(detail.SerialNo);
        }

        // Lines with no item name are dropped before recalculation, so blank rows left in the form
        // add nothing to the totals and are not stored.
        model.Details = model.Details.Where(x => !string.IsNullOrWhiteSpace(x.ItemName)).ToList();

        DeliveryNoteCalculationHelper.Recalculate(model);

        var validationError = DeliveryNoteCalculationHelper.Validate(model);

        if (!string.IsNullOrWhiteSpace(validationError))
        {
            return DeliveryNoteSaveResult.Fail(validationError);
        }

        // Every DeliveryNote queue entry is read and its JSON parsed, because the note's LocalId
        // is only found inside the payload.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "DeliveryNote")
            .ToListAsync();
        SyncQueueItem? existingQueue = null;

        foreach (var queueItem in queueItems)
        {
            // Only entries that are still waiting ("Pending") or flagged "NeedsReview" can be
            // reused; other statuses are passed over.
            if (queueItem.Status != "Pending" && queueItem.Status != "NeedsReview")
            {
                continue;
            }

            // A payload that cannot be parsed is skipped, and the scan moves on to the next entry.
            try
            {
                var payload = JsonSerializer.Deserialize<DeliveryNotePendingPayload>(queueItem.PayloadJson);

                if (payload != null && string.Equals(payload.LocalId, model.LocalId, StringComparison.Ordinal))
                {
                    existingQueue = queueItem;
                    break;
                }
            }
            catch
            {
            }
        }

        // A waiting entry that has already been tried blocks the edit, while a "NeedsReview" entry
        // may be overwritten whatever its attempt count.
        if (existingQueue != null &&
            existingQueue.AttemptCount > 0 &&
            !string.Equals(existingQueue.Status, "NeedsReview", StringComparison.Ordinal))
        {
            return DeliveryNoteSaveResult.Fail(
                "This Delivery Note has a previously attempted synchronization. Synchronize it before editing.");
        }

        // A stored note keeps its LocalId; a new note gets a GUID written as 32 hex digits with no
        // hyphens.
        var localId = existing?.LocalId ?? (!string.IsNullOrWhiteSpace(model.LocalId)
            ? model.LocalId
            : Guid.NewGuid().ToString("N"));
        // A stored note keeps its original creation date; for a new note an unset model date
        // (DateTime default) is replaced by the current time.
        var createdAt = existing?.CreatedDate ?? (model.CreatedDate == default ? DateTime.Now : model.CreatedDate);
        var updatedAt = DateTime.Now;

        var header = existing ?? new LocalDeliveryNote
        {
            LocalId = localId,
            ServerId = null,
            LastChangedTicks = 0,
            CreatedDate = createdAt,
            IsDeletedLocally = false
        };

        header.CustomerId = model.CustomerId;
        header.DeliveryLocation = model.DeliveryLocation;
        header.DeliveryCharge = model.DeliveryCharge;
        header.AdditionalCharges = model.AdditionalCharges;
        header.HandlingCost = model.HandlingCost;
        header.TotalAmount = model.TotalAmount;
        header.DeliveryStatus = model.DeliveryStatus;
        // ExpectedDeliveryDate and PaymentMethod are taken from the model, for new and stored
        // notes alike.
        header.ExpectedDeliveryDate = model.ExpectedDeliveryDate;
        header.PaymentMethod = model.PaymentMethod;
        header.RiderName = model.RiderName;
        header.RiderLicenseNumber = model.RiderLicenseNumber;
        header.Remarks = model.Remarks;
        header.CreatedDate = createdAt;
        // LastUpdatedDate stays null for a note that was just created and is set only when a
        // stored note is edited.
        header.LastUpdatedDate = existing == null ? null : updatedAt;
        header.IsDeletedLocally = false;

        // Each save builds every line again with a new LocalId and a null ServerId, because the
        // old rows are deleted in the transaction below.
        var localDetails = model.Details.Select(x => new LocalDeliveryNoteDetail
        {
            LocalId = Guid.NewGuid().ToString("N"),
            ServerId = null,
            DeliveryNoteLocalId = localId,
            ItemName = x.ItemName,
            SerialNo = x.SerialNo,
            UnitPrice = x.UnitPrice,
            Quantity = x.Quantity,
            Discount = x.Discount,
            Tax = x.Tax,
            Subtotal = x.Subtotal
        }).ToList();

        var pendingPayload = new DeliveryNotePendingPayload
        {
            LocalId = localId,
            ServerId = header.ServerId,
            BaseServerVersion = header.ServerId == null ? 0 : header.LastChangedTicks,
            CustomerId = header.CustomerId,
            DeliveryLocation = header.DeliveryLocation,
            DeliveryCharge = header.DeliveryCharge,
            AdditionalCharges = header.AdditionalCharges,
            HandlingCost = header.HandlingCost,
            TotalAmount = header.TotalAmount,
            DeliveryStatus = header.DeliveryStatus,
            ExpectedDeliveryDate = header.ExpectedDeliveryDate,
            PaymentMethod = header.PaymentMethod,
            RiderName = header.RiderName,
            RiderLicenseNumber = header.RiderLicenseNumber,
            Remarks = header.Remarks,
            CreatedDate = header.CreatedDate,
            Details = localDetails.Select(x => new DeliveryNotePendingDetail
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                ItemName = x.ItemName,
                SerialNo = x.SerialNo,
                UnitPrice = x.UnitPrice,
                Quantity = x.Quantity,
                Discount = x.Discount,
                Tax = x.Tax,
                Subtotal = x.Subtotal
            }).ToList()
        };

        var payloadJson = JsonSerializer.Serialize(pendingPayload);
        // The operation type follows the server id, so a note saved several times before its first
        // sync stays a "Create".
        var operationType = header.ServerId == null ? "Create" : "Update";

        // The header, lines and queue entry are written in one transaction, so an exception leaves
        // none of them changed.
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

            connection.Execute(
                """
                DELETE FROM DeliveryNoteDetails
                WHERE DeliveryNoteLocalId = ?
                """,
                localId);

            foreach (var detail in localDetails)
            {
                connection.Insert(detail);
            }

            // A reusable entry is rewritten in place and its attempts and error are cleared, so
            // each note keeps a single queued operation with its first OperationId.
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
                    Module = "DeliveryNote",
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

        // The caller's model gets the ids, so a second save of the same form updates this note
        // instead of creating another.
        model.LocalId = localId;
        model.ServerId = header.ServerId;
        model.BaseServerVersion = header.LastChangedTicks;

        return DeliveryNoteSaveResult.Ok(localId);
    }

    public async Task<List<DeliveryNoteFormOption>> SearchCustomersAsync(
        string? search,
        int? selectedId = null,
        int take = 50)
    {
        return await LoadCustomersAsync(search, selectedId, take);
    }

    /// <summary>
    /// Clamps take to 1..100, so 0 becomes 1 and 500 becomes 100.
    /// </summary>
    private async Task<List<DeliveryNoteFormOption>> LoadCustomersAsync(
        string? search = null,
        int? selectedId = null,
        int take = 50)
    {
        var db = await _localDatabase.GetConnectionAsync();
        search = search?.Trim();
        take = Math.Clamp(take, 1, 100);
        // An empty pattern makes the "? = ''" test true, so every customer that is not deleted
        // matches; otherwise "ab" becomes "%ab%" for a match anywhere in the name or phone, in
        // either case.
        var pattern = string.IsNullOrWhiteSpace(search)
            ? string.Empty
            : "%" + search + "%";

        // The parameters bind in order: the pattern three times, the selected id twice (0 when
        // none), then the limit; sorting on the selected id puts that customer first.
        return await db.QueryAsync<DeliveryNoteFormOption>(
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
    /// Whitespace-only or null text becomes null and anything else is trimmed, so "  AB " becomes
    /// "AB".
    /// </summary>
    private static string? CleanOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
}
