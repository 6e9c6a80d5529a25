using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Sale;

namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Explains queue items the server did not apply (status NeedsReview) and offers the safe ways
/// out: sending them again unchanged, or discarding a sale that never reached the server.
/// </summary>
public sealed class ConflictResolutionService
{
    private readonly LocalDatabase _localDatabase;

    public ConflictResolutionService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Built from the module, the operation type and the server's message alone, so it never reads
    /// the database and never returns null.
    /// </summary>
    public ConflictAdvice GetAdvice(SyncQueueItem item)
    {
        var error = item.LastError ?? string.Empty;
        var record = $"{item.Module} {item.OperationType}".Trim();
        var canDiscard = item.Module is "Sale" or "POS" && item.OperationType == "Create";

        (string Headline, string Explanation, string[] Steps, bool CanRetry) advice =
            Mentions(error, "changed on server", "changed on the server", "conflict", "version")
                ? ("Changed on the server",
                   $"The server refused this {record} because the record was changed there after this device last synchronized it.",
                   ["Synchronize to download the server's current copy.", "Open the record and check whether the change is still needed.", "Retry to send it again, or edit the record to make the change anew."],
                   true)
            : Mentions(error, "not found", "missing", "does not exist")
                ? ("Record not found",
                   $"The server could not find a record this {record} refers to; it may have been deleted on the server or on another device.",
                   ["Synchronize to refresh the local records.", "Open the record and check the customer, supplier, product, store or warehouse it uses.", "Correct it, then retry."],
                   true)
            : Mentions(error, "stock", "insufficient")
                ? ("Not enough stock",
                   $"The server does not hold enough stock at the chosen location to apply this {record}.",
                   ["Synchronize to download the current stock.", "Check the products' stock at the store or warehouse.", "Adjust the quantities or receive stock first, then retry."],
                   true)
            : Mentions(error, "invalid", "payload", "identifiers")
                ? ("Invalid local data",
                   $"This {record} was stored on the device in a form the server could not accept, so sending it again unchanged would fail again.",
                   ["Open the record and check its fields.", "Save it again so a corrected change is queued.", "Synchronize."],
                   false)
                : ("Rejected by the server",
                   $"The server did not apply this {record}. The server message gives its reason.",
                   ["Read the server message.", "Open the record and correct what the message names.", "Retry on the next synchronization."],
                   true);

        return new ConflictAdvice
        {
            Headline = advice.Headline,
            Explanation = advice.Explanation,
            Steps = advice.Steps,
            RecommendedAction = canDiscard
                ? "If this sale should not be kept, discard it: its local stock and customer changes are reversed. Otherwise correct it and retry."
                : advice.CanRetry ? "Correct the record if needed, then retry on the next synchronization." : "Open the record and save it again.",
            CanRetry = advice.CanRetry,
            CanDiscard = canDiscard
        };
    }

    /// <summary>
    /// Puts a NeedsReview item back to Pending with the same OperationId, so the next
    /// synchronization sends it again and the server can still recognise a repeat.
    /// </summary>
    public async Task<ConflictResolutionResult> RetryAsync(string operationId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var item = await db.Table<SyncQueueItem>()
            .Where(x => x.OperationId == operationId)
            .FirstOrDefaultAsync();
        if (item is null)
            return ConflictResolutionResult.Fail("This operation is no longer in the synchronization queue.");
        if (item.Status != "NeedsReview")
            return ConflictResolutionResult.Fail("Only an operation that needs review can be retried.");

        item.Status = "Pending";
        item.LastError = null;
        await db.UpdateAsync(item);
        return ConflictResolutionResult.Ok("The operation will be sent again on the next synchronization.");
    }

    /// <summary>
    /// Removes a rejected Sale or POS create that never reached the server: its unacknowledged
    /// stock and customer effects are reversed, and the sale, its details and the queue item are
    /// deleted, all in one transaction. Nothing is sent to the server.
    /// </summary>
    public async Task<ConflictResolutionResult> DiscardAsync(string operationId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var item = await db.Table<SyncQueueItem>()
            .Where(x => x.OperationId == operationId)
            .FirstOrDefaultAsync();
        if (item is null)
            return ConflictResolutionResult.Fail("This operation is no longer in the synchronization queue.");
        if (item.Status != "NeedsReview" || !GetAdvice(item).CanDiscard)
            return ConflictResolutionResult.Fail("Only a rejected Sale that was never synchronized can be discarded.");

        var localId = ReadLocalId(item.PayloadJson);
        if (string.IsNullOrWhiteSpace(localId))
            return ConflictResolutionResult.Fail("The local Sale of this operation could not be identified.");

        var sale = await db.Table<LocalSale>().Where(x => x.LocalId == localId).FirstOrDefaultAsync();
        if (sale?.ServerId is > 0)
            return ConflictResolutionResult.Fail("This Sale already exists on the server and cannot be discarded.");

        // An acknowledged effect means the server already reflected this sale.
        var acknowledged = await db.Table<LocalSaleStockEffect>()
                               .Where(x => x.SaleLocalId == localId && x.IsAcknowledged)
                               .CountAsync() > 0 ||
                           await db.Table<LocalSaleCustomerEffect>()
                               .Where(x => x.SaleLocalId == localId && x.IsAcknowledged)
                               .CountAsync() > 0;
        if (acknowledged)
            return ConflictResolutionResult.Fail("This Sale is awaiting authoritative synchronization. Synchronize before discarding it.");

        try
        {
            await db.RunInTransactionAsync(connection =>
            {
                // The same reversal a delete of an unsent create uses; a missing balance with a
                // real delta throws and rolls the whole discard back.
                SaleDeleteLocalService.ReverseUnsentCreateEffects(connection, localId);
                connection.Execute("DELETE FROM SaleDetails WHERE SaleLocalId = ?", localId);
                if (sale is not null)
                    connection.Delete(sale);
                connection.Delete(item);
            });
        }
        catch
        {
            return ConflictResolutionResult.Fail("Unable to discard the local Sale.");
        }

        return ConflictResolutionResult.Ok("The rejected local Sale was discarded.");
    }

    private static bool Mentions(string text, params string[] words) =>
        words.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Payloads may have been serialized in PascalCase or camelCase, so both spellings are read.
    /// </summary>
    private static string? ReadLocalId(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return doc.RootElement.TryGetProperty("LocalId", out var x) || doc.RootElement.TryGetProperty("localId", out x)
                ? x.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}
