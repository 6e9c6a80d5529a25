/*
 * Uploads queued Delivery Note operations to the tenant's delivery-notes endpoint and records the
 * results in the local store. Deletes go out as HTTP DELETE by server id, or are finalized locally
 * when the note has no server id. Creates and updates are posted with the full queued payload. A
 * confirmed response writes the server id, ticks and any returned total or status onto the local
 * note. Each acknowledged entry is removed from the queue inside a transaction, and deleted notes
 * stay as rows marked IsDeletedLocally rather than being removed.
 */
using System.Net;
using System.Net.Http.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class DeliveryNotePushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public DeliveryNotePushService(LocalDatabase localDatabase, ApiClient apiClient, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Sends queued Delivery Note creates, updates and deletes in creation order. Auth failures stop
    /// the run; any other rejection marks the entry NeedsReview and the run moves on.
    /// </summary>
    public async Task<DeliveryNotePushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return DeliveryNotePushResult.Fail("Authenticated session is required.");
        }

        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            // Entries are selected by Module DeliveryNote and sent oldest first.
            var pendingItems = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == "DeliveryNote" && x.Status == "Pending")
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

            var pushedCount = 0;
            var needsReviewCount = 0;
            var baseUrl = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/delivery-notes";

            foreach (var queueItem in pendingItems)
            {
                // Malformed JSON throws here and is caught by the catch-all below, which ends the
                // run as failed.
                var localPayload = System.Text.Json.JsonSerializer.Deserialize<DeliveryNotePendingPayload>(queueItem.PayloadJson);

                if (localPayload is null)
                {
                    await MarkNeedsReviewAsync(db, queueItem, "Queued Delivery Note payload is invalid.");
                    needsReviewCount++;
                    continue;
                }

                // Looked up by the string LocalId from the payload. The result may be null, which
                // only the delete path accepts.
                var localNote = await db.Table<LocalDeliveryNote>()
                    .Where(x => x.LocalId == localPayload.LocalId)
                    .FirstOrDefaultAsync();

                // A delete is sent only for a note with a positive server id; otherwise it never
                // reached the server and is finalized locally.
                if (queueItem.OperationType == "Delete")
                {
                    // Matches only a note whose ServerId is set and positive. A null note or id
                    // falls through to the local finalize.
                    if (localNote?.ServerId is int deleteServerId && deleteServerId > 0)
                    {
                        var deleteRequest = new DeliveryNotePushHttpRequest
                        {
                            OperationId = queueItem.OperationId,
                            OperationType = "Delete",
                            Payload = null
                        };
                        // The server id goes in the URL; the body carries only the operation id
                        // and type.
                        using var deleteResponse = await _apiClient.SendAsync($"{baseUrl}/{deleteServerId}", HttpMethod.Delete, deleteRequest, _authSession.AccessToken, cancellationToken);
                        if (deleteResponse.IsSuccessStatusCode)
                        {
                            var deleteResult = await deleteResponse.Content.ReadFromJsonAsync<DeliveryNotePushHttpResponse>(cancellationToken);
                            // A success status alone is not enough; the body must also report
                            // Success.
                            if (deleteResult?.Success != true)
                            {
                                await MarkNeedsReviewAsync(db, queueItem, "Server did not confirm the remote Delivery Note delete.");
                                needsReviewCount++;
                                continue;
                            }

                            // The server's ChangedTicks become the note's version.
                            await FinalizeDeleteAckAsync(db, queueItem, localPayload.LocalId, deleteResult.ChangedTicks);
                            pushedCount++;
                            continue;
                        }

                        if (deleteResponse.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                        {
                            // The note is shown again and the run stops; this entry and the later
                            // ones stay Pending for the next run.
                            await RestoreDeleteVisibilityAsync(db, localPayload.LocalId);
                            return DeliveryNotePushResult.Fail(
                                await ReadErrorAsync(deleteResponse, cancellationToken) ?? "Your session is no longer authorized for Delivery Note deletion.",
                                pushedCount,
                                needsReviewCount);
                        }

                        // Other delete failures move the entry to review, and the note's deleted
                        // flag is not reset here.
                        await MarkNeedsReviewAsync(db, queueItem, await ReadErrorAsync(deleteResponse, cancellationToken) ?? "Remote server rejected the Delivery Note delete operation.");
                        needsReviewCount++;
                        continue;
                    }

                    // Without a positive server id the delete completes locally. A missing note
                    // passes 0 ticks, which FinalizeDeleteAckAsync treats as no change.
                    await FinalizeDeleteAckAsync(db, queueItem, localPayload.LocalId, localNote?.LastChangedTicks ?? 0);
                    pushedCount++;
                    continue;
                }

                if (localNote is null)
                {
                    await MarkNeedsReviewAsync(db, queueItem, "Local Delivery Note was not found.");
                    needsReviewCount++;
                    continue;
                }

                // A note already hidden locally is not pushed as a create or update.
                if (localNote.IsDeletedLocally)
                {
                    await MarkNeedsReviewAsync(db, queueItem, "Deleted local Delivery Note cannot be updated.");
                    needsReviewCount++;
                    continue;
                }

                var request = new DeliveryNotePushHttpRequest
                {
                    OperationId = queueItem.OperationId,
                    OperationType = queueItem.OperationType,
                    Payload = localPayload
                };

                // Create and Update share one POST endpoint, and OperationType tells them apart.
                using var response = await _apiClient.PostAsync(baseUrl, request, _authSession.AccessToken, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    // Unlike the delete path, nothing is restored here, and the entry stays
                    // Pending.
                    if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                    {
                        return DeliveryNotePushResult.Fail(
                            await ReadErrorAsync(response, cancellationToken) ?? "Your session is no longer authorized for Delivery Note synchronization.",
                            pushedCount,
                            needsReviewCount);
                    }

                    await MarkNeedsReviewAsync(db, queueItem, await ReadErrorAsync(response, cancellationToken) ?? "Remote server rejected the Delivery Note operation.");
                    needsReviewCount++;
                    continue;
                }

                var result = await response.Content.ReadFromJsonAsync<DeliveryNotePushHttpResponse>(cancellationToken);

                // Requires Success true and a server id. ChangedTicks is taken as sent, even if it
                // is zero.
                if (result is not { Success: true, ServerId: not null })
                {
                    await MarkNeedsReviewAsync(db, queueItem, "Server response did not confirm Delivery Note synchronization.");
                    needsReviewCount++;
                    continue;
                }

                // The local row update and the queue removal share one transaction, so the entry
                // is never left queued after the server has accepted it.
                await db.RunInTransactionAsync(connection =>
                {
                    // TotalAmount and DeliveryStatus are copied only when the server returns them,
                    // so a missing field keeps the local value.
                    localNote.ServerId = result.ServerId.Value;
                    localNote.LastChangedTicks = result.ChangedTicks;
                    if (result.TotalAmount.HasValue)
                        localNote.TotalAmount = result.TotalAmount.Value;
                    if (!string.IsNullOrWhiteSpace(result.DeliveryStatus))
                        localNote.DeliveryStatus = result.DeliveryStatus;
                    connection.Update(localNote);
                    connection.Delete(queueItem);
                });

                pushedCount++;
            }

            return DeliveryNotePushResult.Ok(pushedCount, needsReviewCount);
        }
        catch (HttpRequestException)
        {
            // Results from these catches carry no counts.
            return DeliveryNotePushResult.Fail("Unable to connect to server.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Treated as a timeout only when the caller's token is not cancelled; caller
            // cancellation falls to the next catch.
            return DeliveryNotePushResult.Fail("Delivery Note synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation, including a token cancelled in the middle of a request.
            return DeliveryNotePushResult.Fail("Delivery Note synchronization was cancelled.");
        }
        catch
        {
            // Any other exception, such as a bad payload or an unreadable response body, ends the
            // run as failed.
            return DeliveryNotePushResult.Fail("Delivery Note synchronization failed.");
        }
    }

    /// <summary>
    /// The entry leaves the Pending query and is not retried automatically.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLite.SQLiteAsyncConnection db, SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;
        await db.UpdateAsync(item);
    }

    /// <summary>
    /// Returns the server's message, or null when the body is empty or not the expected JSON.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<DeliveryNotePushErrorResponse>(cancellationToken);
            return error?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Soft-deletes the note: the row stays with IsDeletedLocally set, and its ticks are replaced
    /// only when positive. The note is read before the transaction, and the queue entry is removed
    /// whether or not a note exists.
    /// </summary>
    private static async Task FinalizeDeleteAckAsync(SQLite.SQLiteAsyncConnection db, SyncQueueItem queueItem, string localId, long changedTicks)
    {
        var deliveryNote = await db.Table<LocalDeliveryNote>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();
        await db.RunInTransactionAsync(connection =>
        {
            if (deliveryNote is not null)
            {
                deliveryNote.IsDeletedLocally = true;
                if (changedTicks > 0)
                    deliveryNote.LastChangedTicks = changedTicks;
                connection.Update(deliveryNote);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Makes a note whose delete was refused visible again; a missing note is ignored.
    /// </summary>
    private static async Task RestoreDeleteVisibilityAsync(SQLite.SQLiteAsyncConnection db, string localId)
    {
        var deliveryNote = await db.Table<LocalDeliveryNote>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();
        if (deliveryNote is null)
            return;
        deliveryNote.IsDeletedLocally = false;
        await db.UpdateAsync(deliveryNote);
    }
}
