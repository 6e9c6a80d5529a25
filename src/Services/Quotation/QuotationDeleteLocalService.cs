/*
 * Deletes a quotation from the local store. Depending on what sync work is already outstanding for
 * it, the quotation is either removed outright or flagged and queued for a server-side delete. The
 * matching queue entry is found by scanning every Quotation queue item and reading the LocalId
 * inside its JSON payload. A Create that was never attempted is undone entirely in one local
 * transaction. A synchronized quotation is flagged deleted, and a Delete operation carrying its
 * server id and version is queued. Pending updates, sync conflicts and inconsistent states are
 * refused with a message instead of an exception.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using System.Text.Json;

namespace Mirelin.Maui.Services.Quotation;

public sealed class QuotationDeleteLocalService
{
    private readonly LocalDatabase _localDatabase;

    public QuotationDeleteLocalService(
        LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<QuotationDeleteResult>
        DeleteAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(
                localId))
        {
            return QuotationDeleteResult.Fail(
                "Invalid Quotation.");
        }

        SQLiteAsyncConnection db =
            await _localDatabase
                .GetConnectionAsync();

        // A quotation that is already marked deleted locally ends here with "Quotation not found."
        LocalQuotation? quotation =
            await db
                .Table<LocalQuotation>()
                .Where(x =>
                    x.LocalId == localId &&
                    !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

        if (quotation == null)
        {
            return QuotationDeleteResult.Fail(
                "Quotation not found.");
        }

        // Loads every Quotation queue row, because the link to a particular quotation exists only
        // inside PayloadJson and is matched below by parsing it.
        List<SyncQueueItem>
            quotationOperations =
                await db
                    .Table<SyncQueueItem>()
                    .Where(x =>
                        x.Module ==
                        "Quotation")
                    .ToListAsync();

        SyncQueueItem?
            existingQueue = null;

        foreach (
            SyncQueueItem operation
            in quotationOperations)
        {
            // Only Pending and NeedsReview items count as outstanding work; items in any other
            // status are skipped.
            if (operation.Status
                is not "Pending"
                and not "NeedsReview")
            {
                continue;
            }

            // Payloads that fail to deserialize are skipped silently. The scan stops at the first
            // item whose LocalId matches under ordinal comparison.
            try
            {
                QuotationPendingPayload?
                    pendingPayload =
                        JsonSerializer
                            .Deserialize<
                                QuotationPendingPayload>(
                                operation
                                    .PayloadJson);

                if (
                    pendingPayload != null &&
                    string.Equals(
                        pendingPayload.LocalId,
                        quotation.LocalId,
                        StringComparison
                            .Ordinal))
                {
                    existingQueue =
                        operation;

                    break;
                }
            }
            catch
            {
            }
        }

        // A NeedsReview item blocks deletion whatever its operation type is.
        if (existingQueue != null &&
            string.Equals(
                existingQueue.Status,
                "NeedsReview",
                StringComparison
                    .Ordinal))
        {
            return QuotationDeleteResult.Fail(
                "This Quotation " +
                "has a synchronization conflict. " +
                "Resolve synchronization " +
                "before deleting it.");
        }

        // A pending Create means the quotation was only queued for sending, so it is handled here
        // by local cleanup without queueing any server operation.
        if (existingQueue != null &&
            string.Equals(
                existingQueue
                    .OperationType,
                "Create",
                StringComparison
                    .Ordinal))
        {
            // A nonzero AttemptCount means a send was already tried, so deletion is refused and
            // the quotation must be synchronized first.
            if (existingQueue
                    .AttemptCount > 0)
            {
                return QuotationDeleteResult.Fail(
                    "This Quotation " +
                    "has a previously " +
                    "attempted " +
                    "synchronization. " +
                    "Synchronize it " +
                    "before deleting.");
            }

            // A pending Create alongside an existing server id does not fit together, so deletion
            // is refused.
            if (quotation.ServerId
                .HasValue)
            {
                return QuotationDeleteResult.Fail(
                    "Quotation " +
                    "synchronization " +
                    "state is inconsistent. " +
                    "Synchronize before " +
                    "deleting.");
            }

            // Removes the details, the header and the Create queue item in one transaction, so
            // they are either all deleted or all kept.
            await db
                .RunInTransactionAsync(
                    connection =>
                    {
                        connection.Execute(
                            @"DELETE FROM QuotationDetails
WHERE QuotationLocalId = ?",
                            quotation
                                .LocalId);

                        connection.Delete(
                            quotation);

                        connection.Delete(
                            existingQueue);
                    });

            return QuotationDeleteResult.Ok(
                queuedForServer: false);
        }

        // A pending Update is refused, so unsent edits are not overtaken by a delete.
        if (existingQueue != null &&
            string.Equals(
                existingQueue
                    .OperationType,
                "Update",
                StringComparison
                    .Ordinal))
        {
            return QuotationDeleteResult.Fail(
                "This Quotation " +
                "has unsynchronized " +
                "changes. Synchronize " +
                "it before deleting.");
        }

        // An outstanding Delete already covers this quotation, so success is reported without
        // queueing a second one.
        if (existingQueue != null &&
            string.Equals(
                existingQueue
                    .OperationType,
                "Delete",
                StringComparison
                    .Ordinal))
        {
            return QuotationDeleteResult.Ok(
                queuedForServer: true);
        }

        // Reached only when no outstanding item was found; queueing a server delete requires a
        // positive server id.
        if (!quotation.ServerId
                .HasValue ||
            quotation.ServerId
                .Value <= 0)
        {
            return QuotationDeleteResult.Fail(
                "Quotation has not " +
                "synchronized yet.");
        }

        // LastChangedTicks is sent as BaseServerVersion, so a zero or negative value is refused
        // rather than queued.
        if (quotation.LastChangedTicks
                <= 0L)
        {
            return QuotationDeleteResult.Fail(
                "Quotation server version is missing. " +
                "Synchronize before deleting.");
        }

        QuotationPendingPayload
            payload =
                new()
                {
                    LocalId =
                        quotation.LocalId,

                    ServerId =
                        quotation.ServerId,

                    BaseServerVersion =
                        quotation.LastChangedTicks
                };

        string payloadJson =
            JsonSerializer.Serialize(
                payload);

        // Sets the local flag and inserts the Delete queue item in one transaction. The row stays
        // in the table with IsDeletedLocally set, which the lookup at the top of this method
        // filters out.
        await db
            .RunInTransactionAsync(
                connection =>
                {
                    quotation
                        .IsDeletedLocally =
                            true;

                    connection.Update(
                        quotation);

                    // OperationId is a new GUID formatted as 32 hex digits without hyphens, and
                    // the item starts as Pending with no attempts.
                    connection.Insert(
                        new SyncQueueItem
                        {
                            OperationId =
                                Guid.NewGuid()
                                    .ToString(
                                        "N"),

                            Module =
                                "Quotation",

                            OperationType =
                                "Delete",

                            PayloadJson =
                                payloadJson,

                            Status =
                                "Pending",

                            AttemptCount =
                                0,

                            LastError =
                                null,

                            LastAttemptAtUtc =
                                null,

                            CreatedAtUtc =
                                DateTime.UtcNow
                        });
                });

        return QuotationDeleteResult.Ok(
            queuedForServer: true);
    }
}

/// <summary>
/// Outcome of DeleteAsync: either success, with QueuedForServer telling whether a server delete is
/// pending, or failure carrying a user-facing message.
/// </summary>
public sealed class QuotationDeleteResult
{
    public bool Success
    {
        get;
        init;
    }

    public string Message
    {
        get;
        init;
    } = string.Empty;

    public bool QueuedForServer
    {
        get;
        init;
    }

    /// <summary>
    /// The message is chosen from queuedForServer: "queued for deletion" when true, "deleted
    /// locally" when false.
    /// </summary>
    public static QuotationDeleteResult Ok(
        bool queuedForServer)
    {
        return new()
        {
            Success = true,

            QueuedForServer =
                queuedForServer,

            Message =
                queuedForServer
                    ? "Quotation queued for deletion."
                    : "Quotation deleted locally."
        };
    }

    /// <summary>
    /// QueuedForServer keeps its default of false on failure.
    /// </summary>
    public static QuotationDeleteResult Fail(
        string message)
    {
        return new()
        {
            Success = false,
            Message = message
        };
    }
}
