/*
 * Deletes one delivery note from the local SQLite store, either removing it outright or marking it
 * deleted and queuing a server delete. It loads the live note by its local id, then scans the
 * DeliveryNote sync queue for a Pending or NeedsReview row whose JSON payload names the same local
 * id. That queue row decides the path: a conflict or a queued Update blocks the delete, a
 * never-attempted Create lets the note, its detail rows and the queue row be removed in one
 * transaction, and an existing Delete is reported as already queued. With no matching row, a
 * synced note is flagged deleted and a new Pending Delete row is inserted.
 */
using SQLite;
using System.Linq.Expressions;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;
using System.Text.Json;

namespace Mirelin.Maui.Services.DeliveryNote;

public sealed class DeliveryNoteDeleteLocalService
{
    private readonly LocalDatabase _localDatabase;

    public DeliveryNoteDeleteLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Each blocking case returns a Fail result. Ok(false) means the note was removed locally with
    /// nothing to send, and Ok(true) means a server delete is queued.
    /// </summary>
    public async Task<DeliveryNoteDeleteResult> DeleteAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return DeliveryNoteDeleteResult.Fail("Invalid Delivery Note.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Notes already flagged IsDeletedLocally are excluded, so a second delete of the same note
        // yields "not found" rather than a second queue row.
        var deliveryNote = await db.Table<LocalDeliveryNote>()
            .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (deliveryNote is null)
        {
            return DeliveryNoteDeleteResult.Fail("Delivery Note not found.");
        }

        // The module's rows are loaded and filtered in memory because the match is made on the
        // local id inside each JSON payload.
        var queueRows = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "DeliveryNote")
            .ToListAsync();

        SyncQueueItem? existingQueue = null;

        foreach (var row in queueRows)
        {
            if (row.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<DeliveryNotePendingPayload>(row.PayloadJson);
                if (payload is not null && string.Equals(
                        payload.LocalId,
                        deliveryNote.LocalId,
                        StringComparison.Ordinal))
                {
                    existingQueue = row;
                    // The first matching active row is taken, and later rows for the same note are
                    // not examined.
                    break;
                }
            }
            catch
            {
                // Ignore corrupt queue rows here.
            }
        }

        if (existingQueue is not null &&
            string.Equals(existingQueue.Status, "NeedsReview", StringComparison.Ordinal))
        {
            return DeliveryNoteDeleteResult.Fail(
                "This Delivery Note has a synchronization conflict. Resolve synchronization before deleting it.");
        }

        if (existingQueue is not null &&
            string.Equals(existingQueue.OperationType, "Create", StringComparison.Ordinal))
        {
            // A Create that has already been tried is not discarded locally; the user must finish
            // synchronization first.
            if (existingQueue.AttemptCount > 0)
            {
                return DeliveryNoteDeleteResult.Fail(
                    "This Delivery Note has a previously attempted synchronization. Synchronize it before deleting.");
            }

            if (deliveryNote.ServerId.HasValue)
            {
                return DeliveryNoteDeleteResult.Fail(
                    "Delivery Note synchronization state is inconsistent. Synchronize before deleting.");
            }

            // Details, note and queue row are removed in one transaction, so no part of the delete
            // is kept without the rest. The details are removed by raw SQL that matches on the
            // parent's local id.
            await db.RunInTransactionAsync(connection =>
            {
                connection.Execute(
                    @"DELETE FROM DeliveryNoteDetails
WHERE DeliveryNoteLocalId = ?",
                    deliveryNote.LocalId);

                connection.Delete(deliveryNote);
                connection.Delete(existingQueue);
            });

            // False because nothing was queued: the Create was never attempted and the note has no
            // ServerId.
            return DeliveryNoteDeleteResult.Ok(false);
        }

        if (existingQueue is not null &&
            string.Equals(existingQueue.OperationType, "Update", StringComparison.Ordinal))
        {
            return DeliveryNoteDeleteResult.Fail(
                "This Delivery Note has unsynchronized changes. Synchronize it before deleting.");
        }

        if (existingQueue is not null &&
            string.Equals(existingQueue.OperationType, "Delete", StringComparison.Ordinal))
        {
            // Reached when a Delete row exists while the note is not flagged deleted; it is
            // reported as queued without adding another row.
            return DeliveryNoteDeleteResult.Ok(true);
        }

        // With no queue row, a server delete needs a positive ServerId and a server version to
        // send.
        if (deliveryNote.ServerId is null || deliveryNote.ServerId.Value <= 0)
        {
            return DeliveryNoteDeleteResult.Fail("Delivery Note has not synchronized yet.");
        }

        if (deliveryNote.LastChangedTicks <= 0)
        {
            return DeliveryNoteDeleteResult.Fail(
                "Delivery Note server version is missing. Synchronize before deleting.");
        }

        // BaseServerVersion carries the note's LastChangedTicks as the version the delete is based
        // on.
        var payloadModel = new DeliveryNotePendingPayload
        {
            LocalId = deliveryNote.LocalId,
            ServerId = deliveryNote.ServerId,
            BaseServerVersion = deliveryNote.LastChangedTicks
        };

        var payloadJson = JsonSerializer.Serialize(payloadModel);

        // Flagging the note and inserting the queue row share one transaction, so neither change
        // is kept without the other.
        await db.RunInTransactionAsync(connection =>
        {
            deliveryNote.IsDeletedLocally = true;
            connection.Update(deliveryNote);

            var queueItem = new SyncQueueItem
            {
                OperationId = Guid.NewGuid().ToString("N"),
                Module = "DeliveryNote",
                OperationType = "Delete",
                PayloadJson = payloadJson,
                Status = "Pending",
                AttemptCount = 0,
                LastError = null,
                LastAttemptAtUtc = null,
                CreatedAtUtc = DateTime.UtcNow
            };

            connection.Insert(queueItem);
        });

        return DeliveryNoteDeleteResult.Ok(true);
    }
}

/// <summary>
/// Message is set on both paths, and QueuedForServer is true only when built by Ok(true).
/// </summary>
public sealed class DeliveryNoteDeleteResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public bool QueuedForServer { get; init; }

    public static DeliveryNoteDeleteResult Ok(bool queuedForServer)
    {
        return new DeliveryNoteDeleteResult
        {
            Success = true,
            QueuedForServer = queuedForServer,
            Message = queuedForServer
                ? "Delivery Note queued for deletion."
                : "Delivery Note deleted locally."
        };
    }

    public static DeliveryNoteDeleteResult Fail(string message)
    {
        return new DeliveryNoteDeleteResult
        {
            Success = false,
            Message = message
        };
    }
}
