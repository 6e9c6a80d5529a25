/*
 * Uploads queued stock-transfer operations for the current tenant to the server, oldest first, and
 * reconciles local data with each acknowledgement. Each Pending queue item's JSON payload is
 * deserialized and posted inside an envelope; unreadable payloads and 400, 404 or 409 responses
 * move the item to NeedsReview instead of retrying it. On success, Ack takes the transfer's
 * effects out of the pending stock balances, removes its effect rows and either deletes the
 * transfer or stamps it with server data, in one transaction that also removes the queue item. An
 * HttpRequestException ends the whole run and leaves the remaining items Pending.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class StockTransferPushService
{
    private const string Module = "StockTransfer";
    private readonly ApiClient api;
    private readonly AuthSession session;
    private readonly LocalDatabase database;

    public StockTransferPushService(
        ApiClient api,
        AuthSession session,
        LocalDatabase database)
    {
        this.api = api;
        this.session = session;
        this.database = database;
    }

    /// <summary>
    /// Returns without doing anything when there is no tenant slug; items are taken in CreatedAtUtc
    /// order.
    /// </summary>
    public async Task PushPendingAsync(
        CancellationToken ct = default)
    {
        var slug = session.Current?.TenantSlug;
        if (string.IsNullOrWhiteSpace(slug))
            return;

        var db = await database.GetConnectionAsync();

        var items = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == Module && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        foreach (var q in items)
        {
            StockTransferPendingPayload? p;

            // Any deserialization exception is swallowed and treated like a null payload, so the
            // item goes to review rather than stopping the loop.
            try
            {
                p = JsonSerializer.Deserialize<StockTransferPendingPayload>(
                    q.PayloadJson);
            }
            catch
            {
                p = null;
            }

            if (p is null)
            {
                await Review(
                    db,
                    q,
                    "Stored stock-transfer payload is invalid.");

                continue;
            }

            try
            {
                var envelope = new StockTransferPushEnvelope
                {
                    OperationId = q.OperationId,
                    OperationType = q.OperationType,
                    Payload = p
                };

                using var response = await api.PostJsonAsync(
                    $"api/app/{Uri.EscapeDataString(slug)}/sync/stock-transfers/push",
                    envelope,
                    true,
                    ct);

                // These statuses count as rejections of this one item: its error message is stored
                // and the loop moves on to the next item.
                if (response.StatusCode is
                    HttpStatusCode.BadRequest or
                    HttpStatusCode.NotFound or
                    HttpStatusCode.Conflict)
                {
                    await Review(db, q, await Message(response));
                    continue;
                }

                // Any other non-success status throws HttpRequestException, which the catch below
                // turns into the end of the run.
                response.EnsureSuccessStatusCode();

                // An empty acknowledgement throws InvalidOperationException, which is not caught
                // here and leaves PushPendingAsync with the item still Pending.
                var ack =
                    await response.Content
                        .ReadFromJsonAsync<StockTransferPushAck>(ct)
                    ?? throw new InvalidOperationException(
                        "Invalid acknowledgement.");

                await Ack(db, q, p, ack);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (HttpRequestException)
            {
                // Returns instead of continuing, so every later item waits for the next call.
                return;
            }
        }
    }

    /// <summary>
    /// Reads the transfer and its effects through the async connection before the transaction,
    /// since the transaction body runs on the synchronous connection c.
    /// </summary>
    private static async Task Ack(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem q,
        StockTransferPendingPayload p,
        StockTransferPushAck ack)
    {
        var x =
            await db.Table<LocalStockTransfer>()
                .Where(x => x.LocalId == p.LocalId)
                .FirstOrDefaultAsync();

        var effects =
            await db.Table<LocalStockTransferEffect>()
                .Where(e => e.TransferLocalId == p.LocalId)
                .ToListAsync();

        await db.RunInTransactionAsync(c =>
        {
            foreach (var e in effects)
            {
                var b =
                    c.Find<LocalStockBalance>(e.BalanceKey);

                if (b is not null)
                {
                    // Subtracting the effect's Delta removes this transfer's share of
                    // PendingDelta, e.g. PendingDelta -7 with an effect Delta of -5 becomes -2;
                    // effects whose balance row is gone are skipped.
                    b.PendingDelta -= e.Delta;
                    c.Update(b);
                }
            }

            c.Execute(
                "DELETE FROM StockTransferEffects WHERE TransferLocalId=?",
                p.LocalId);

            // A Delete operation removes the details and the header row; otherwise only an
            // existing header is updated, and a missing one is left alone.
            if (q.OperationType == "Delete")
            {
                c.Execute(
                    "DELETE FROM StockTransferDetails WHERE TransferLocalId=?",
                    p.LocalId);

                if (x is not null)
                {
                    c.Delete(x);
                }
            }
            else if (x is not null)
            {
                x.ServerId = ack.ServerId;
                x.LastChangedTicks = ack.ChangedTicks;
                x.IsDeletedLocally = false;

                c.Update(x);
            }

            // The queue item is deleted in the same transaction, so it disappears only if every
            // reconciliation step commits.
            c.Delete(q);
        });
    }

    /// <summary>
    /// Increments AttemptCount and sets NeedsReview, which the Pending query in PushPendingAsync
    /// never selects, so the item is not sent again automatically.
    /// </summary>
    private static async Task Review(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem q,
        string message)
    {
        q.Status = "NeedsReview";
        q.LastError = message;
        q.AttemptCount++;

        await db.UpdateAsync(q);
    }

    /// <summary>
    /// Uses the body's "message" property, or "Rejected" when it is absent or null; a body that is
    /// not JSON, not an object or has a non-string message lands in the catch and yields the reason
    /// phrase.
    /// </summary>
    private static async Task<string> Message(
        HttpResponseMessage r)
    {
        try
        {
            using var d =
                JsonDocument.Parse(
                    await r.Content.ReadAsStringAsync());

            return
                d.RootElement.TryGetProperty(
                    "message",
                    out var m)
                    ? m.GetString() ?? "Rejected"
                    : "Rejected";
        }
        catch
        {
            return r.ReasonPhrase ?? "Rejected";
        }
    }
}
