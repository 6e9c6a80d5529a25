/*
 * Pushes queued local purchase return changes to the server, one queue item at a time.
 * PushPendingAsync reads PurchaseReturn queue items that are Pending or NeedsReview, oldest first,
 * and decodes each payload. For a Create or Update it builds a request from the current local
 * header and detail rows; for a Delete it sends only the id and version. It posts the request to
 * an operation-specific endpoint with the tenant slug as a query value. On success it writes
 * server values back, acknowledges the stock and supplier effects and removes the queue row in one
 * transaction. A 400 or 409 marks the item NeedsReview, and a network failure or timeout ends the
 * run, leaving later items queued.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.PurchaseReturn;

namespace Mirelin.Maui.Services.Sync;

public sealed class PurchaseReturnPushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public PurchaseReturnPushService(LocalDatabase localDatabase, ApiClient apiClient, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    public async Task<PurchaseReturnPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Without a session and tenant slug nothing is read or sent, and the queue is left
        // untouched.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return PurchaseReturnPushResult.Fail("Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();
        // NeedsReview items are selected too, so flagged items are retried on every run. Ordering
        // by CreatedAtUtc, with Id breaking ties, sends changes in the order they were queued.
        var pending = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "PurchaseReturn" && (x.Status == "Pending" || x.Status == "NeedsReview"))
            .OrderBy(x => x.CreatedAtUtc)
            .ThenBy(x => x.Id)
            .ToListAsync();

        // Counters reported in the final result; items skipped because the loop stopped early are
        // counted in neither.
        var pushed = 0;
        var review = 0;

        foreach (var queue in pending)
        {
            PurchaseReturnPendingPayload payload;
            try
            {
                // A payload that deserializes to null, such as the JSON literal null, is turned
                // into an exception so it is handled like malformed JSON.
                payload = JsonSerializer.Deserialize<PurchaseReturnPendingPayload>(queue.PayloadJson)
                          ?? throw new InvalidDataException("Purchase Return queue payload is empty.");
            }
            catch
            {
                // A bad payload is flagged rather than deleted, and the loop moves on to the next
                // item.
                await MarkNeedsReviewAsync(db, queue, "Local queue payload is invalid and requires review.");
                review++;
                continue;
            }

            // Update and Delete paths embed the server id. Any other operation name maps to an
            // empty endpoint, which the next check rejects.
            var endpoint = queue.OperationType switch
            {
                "Create" => "api/purchase-returns/sync/save",
                "Update" => $"api/purchase-returns/sync/{payload.ServerId}/update",
                "Delete" => $"api/purchase-returns/sync/{payload.ServerId}/delete",
                _ => string.Empty
            };

            // Update or Delete without a ServerId would produce a path with an empty id segment,
            // so the item is flagged before any request is made.
            if (string.IsNullOrWhiteSpace(endpoint) || (queue.OperationType != "Create" && payload.ServerId is null))
            {
                await MarkNeedsReviewAsync(db, queue, "Unsupported Purchase Return sync operation or missing ServerId.");
                review++;
                continue;
            }

            try
            {
                PurchaseReturnPushRequest request;
                // A Delete sends no header or lines, so it does not depend on the local header
                // still being readable.
                if (queue.OperationType == "Delete")
                {
                    // ExpectedChangedTicks carries the payload's BaseServerVersion; a Conflict
                    // response to this request is handled further down.
                    request = new PurchaseReturnPushRequest
                    {
                        LocalId = payload.LocalId,
                        ExpectedChangedTicks = payload.BaseServerVersion
                    };
                }
                else
                {
                    // The header is read again at push time, so the request reflects the latest
                    // local edits rather than a copy stored in the payload.
                    var local = await db.Table<LocalPurchaseReturn>().FirstOrDefaultAsync(x => x.LocalId == payload.LocalId);
                    if (local is null)
                    {
                        await MarkNeedsReviewAsync(db, queue, "Purchase Return was not found in local database.");
                        review++;
                        continue;
                    }

                    // Ordering by LocalId gives the lines a stable order in the request.
                    var details = await db.Table<LocalPurchaseReturnDetail>()
                        .Where(x => x.PurchaseReturnLocalId == payload.LocalId)
                        .OrderBy(x => x.LocalId)
                        .ToListAsync();

                    // A return with no lines is flagged locally instead of being sent.
                    if (details.Count == 0)
                    {
                        await MarkNeedsReviewAsync(db, queue, "Purchase Return detail lines are required.");
                        review++;
                        continue;
                    }

                    request = new PurchaseReturnPushRequest
                    {
                        LocalId = payload.LocalId,
                        ServerId = local.ServerId,
                        ReturnDate = local.ReturnDate,
                        SupplierId = local.SupplierId,
                        WarehouseId = local.WarehouseId,
                        ReturnTax = local.ReturnTax,
                        Discount = local.Discount,
                        ShippingCost = local.ShippingCost,
                        Note = local.Note,
                        PaymentType = local.PaymentType,
                        TotalCost = local.TotalCost,
                        RefundedAmount = local.RefundedAmount,
                        Balance = local.Balance,
                        Status = local.Status,
                        PaymentStatus = local.PaymentStatus,
                        ExpectedChangedTicks = payload.BaseServerVersion,
                        PaymentSplits = PurchaseReturnPaymentSplitJson.Deserialize(local.PaymentSplitsJson, local.PaymentType),
                        Items = details.Select(detail => new PurchaseReturnPushDetailItem
                        {
                            LocalDetailId = detail.LocalId,
                            ProductId = detail.ProductId,
                            SerialNo = detail.SerialNo,
                            NetUnitCost = detail.NetUnitCost,
                            Quantity = detail.Quantity,
                            Discount = detail.Discount,
                            Tax = detail.Tax,
                            Subtotal = detail.Subtotal
                        }).ToList()
                    };
                }

                // The attempt is recorded and saved before the request is made, so it still counts
                // if the post throws or the app stops mid-call.
                queue.AttemptCount++;
                await db.UpdateAsync(queue);
                // The tenant slug is escaped because it is placed in the query string.
                var response = await _apiClient.PostAsync($"{endpoint}?tenant={Uri.EscapeDataString(_authSession.TenantSlug)}", request, cancellationToken);
                // For a rejected Delete, the record is made visible again and its pending deltas
                // are restored, because the server still holds it. The message from the response
                // body is kept when one can be read.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    if (queue.OperationType == "Delete") await RestoreDeleteVisibilityAsync(db, payload.LocalId);
                    await MarkNeedsReviewAsync(db, queue, await ReadErrorAsync(response, cancellationToken) ?? "Backend validation failed.");
                    review++;
                    continue;
                }

                // Same handling as a 400, with a conflict-specific fallback message.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    if (queue.OperationType == "Delete") await RestoreDeleteVisibilityAsync(db, payload.LocalId);
                    await MarkNeedsReviewAsync(db, queue, await ReadErrorAsync(response, cancellationToken) ?? "Purchase Return version conflict.");
                    review++;
                    continue;
                }

                // Any other non-success status throws HttpRequestException here. The catch below
                // then ends the run, and this item stays in its current status with its raised
                // AttemptCount.
                response.EnsureSuccessStatusCode();

                if (queue.OperationType == "Delete")
                {
                    await FinalizeLocalDeleteAsync(db, queue, payload.LocalId);
                }
                else
                {
                    // Create and Update expect a body with the server id and server-computed
                    // values; Delete reads no body.
                    var result = await response.Content.ReadFromJsonAsync<PurchaseReturnPushResponse>(ApiClient.JsonOptions, cancellationToken);
                    // A missing or non-positive id is treated as a bad response. The item is
                    // flagged and no local state is changed.
                    if (result?.ServerId is null || result.ServerId <= 0)
                    {
                        await MarkNeedsReviewAsync(db, queue, "API returned an invalid Purchase Return response.");
                        review++;
                        continue;
                    }

                    // The header may be gone by now. In that case the effects are still
                    // acknowledged and the queue row is still removed.
                    var local = await db.Table<LocalPurchaseReturn>().FirstOrDefaultAsync(x => x.LocalId == payload.LocalId);
                    // One transaction covers the write-back, the acknowledgements and the queue
                    // row removal, so the item cannot be removed without its effects being
                    // settled, or the reverse.
                    await db.RunInTransactionAsync(connection =>
                    {
                        if (local is not null)
                        {
                            local.ServerId = result.ServerId.Value;
                            local.LastChangedTicks = result.ChangedTicks;
                            // Server totals and states replace local values only when the response
                            // includes them; otherwise the local values stay.
                            if (result.TotalCost.HasValue) local.TotalCost = result.TotalCost.Value;
                            if (result.RefundedAmount.HasValue) local.RefundedAmount = result.RefundedAmount.Value;
                            if (result.Balance.HasValue) local.Balance = result.Balance.Value;
                            if (!string.IsNullOrWhiteSpace(result.Status)) local.Status = result.Status;
                            if (!string.IsNullOrWhiteSpace(result.PaymentStatus)) local.PaymentStatus = result.PaymentStatus;
                            if (!string.IsNullOrWhiteSpace(result.PaymentType)) local.PaymentType = result.PaymentType;
                            connection.Update(local);
                        }

                        MarkStockEffectsAcknowledged(connection, payload.LocalId);
                        MarkSupplierEffectAcknowledged(connection, payload.LocalId);
                        connection.Delete(queue);
                    });
                }

                // Counted only after the server accepted the change and the local finalize step
                // ran.
                pushed++;
            }
            catch (HttpRequestException)
            {
                // A network failure stops the whole run rather than flagging items, so the
                // remaining items stay queued for a later call.
                break;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not ask for is treated as a timeout and also stops
                // the run.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the local database, flags this item with
                // the exception message and the loop continues.
                await MarkNeedsReviewAsync(db, queue, ex.Message);
                review++;
            }
        }

        // Reported as success even when items were flagged or the run stopped early; the counts
        // tell them apart.
        return PurchaseReturnPushResult.Ok(pushed, review);
    }

    /// <summary>
    /// Runs after the server accepted a Delete. Settling the effects and removing the lines, the
    /// header (by key) and the queue row in one transaction leaves no half-deleted record.
    /// </summary>
    private static async Task FinalizeLocalDeleteAsync(SQLiteAsyncConnection db, SyncQueueItem queue, string localId)
    {
        await db.RunInTransactionAsync(connection =>
        {
            MarkStockEffectsAcknowledged(connection, localId);
            MarkSupplierEffectAcknowledged(connection, localId);
            connection.Execute("DELETE FROM PurchaseReturnDetails WHERE PurchaseReturnLocalId = ?", localId);
            connection.Delete<LocalPurchaseReturn>(localId);
            connection.Delete(queue);
        });
    }

    /// <summary>
    /// Undoes a local delete the server rejected. It clears IsDeletedLocally and puts each effect
    /// back to its PreviousDelta, applying the difference to the pending totals. Example: an effect
    /// with Delta 0 and PreviousDelta -5 adds -5 - 0 = -5 to the pending stock for its product and
    /// warehouse, and Delta becomes -5 again.
    /// </summary>
    private static async Task RestoreDeleteVisibilityAsync(SQLiteAsyncConnection db, string localId)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var header = connection.Find<LocalPurchaseReturn>(localId);
            if (header is not null)
            {
                header.IsDeletedLocally = false;
                connection.Update(header);
            }

            foreach (var effect in connection.Table<LocalPurchaseReturnStockEffect>()
                         .Where(x => x.PurchaseReturnLocalId == localId)
                         .ToList())
            {
                // Effects with no PreviousDelta have nothing to roll back and are left as they
                // are.
                if (effect.PreviousDelta is not null)
                {
                    var previous = effect.PreviousDelta.Value;
                    PurchaseReturnLocalService.AddStockPendingDelta(connection, effect.ProductId, effect.WarehouseId, previous - effect.Delta);
                    effect.Delta = previous;
                    effect.PreviousDelta = null;
                    // Marking the effect unacknowledged makes it count as pending again.
                    effect.IsAcknowledged = false;
                    effect.UpdatedAtUtc = DateTime.UtcNow;
                    connection.Update(effect);
                }
            }

            // Only one supplier effect per return is read and restored, using the same difference
            // rule as the stock effects.
            var supplierEffect = connection.Table<LocalPurchaseReturnSupplierEffect>()
                .FirstOrDefault(x => x.PurchaseReturnLocalId == localId);
            if (supplierEffect is not null && supplierEffect.PreviousDelta is not null)
            {
                var previous = supplierEffect.PreviousDelta.Value;
                PurchaseReturnLocalService.AddSupplierPendingDelta(connection, supplierEffect.SupplierId, previous - supplierEffect.Delta);
                supplierEffect.Delta = previous;
                supplierEffect.PreviousDelta = null;
                supplierEffect.IsAcknowledged = false;
                supplierEffect.UpdatedAtUtc = DateTime.UtcNow;
                connection.Update(supplierEffect);
            }
        });
    }

    /// <summary>
    /// Acknowledges every stock effect of a return and drops PreviousDelta, so a later restore
    /// finds nothing to roll back. It runs on the caller's transaction connection.
    /// </summary>
    private static void MarkStockEffectsAcknowledged(SQLiteConnection connection, string localId)
    {
        var effects = connection.Table<LocalPurchaseReturnStockEffect>()
            .Where(x => x.PurchaseReturnLocalId == localId)
            .ToList();
        foreach (var effect in effects)
        {
            effect.IsAcknowledged = true;
            effect.PreviousDelta = null;
            effect.UpdatedAtUtc = DateTime.UtcNow;
            connection.Update(effect);
        }
    }

    /// <summary>
    /// Does nothing when the return has no supplier effect.
    /// </summary>
    private static void MarkSupplierEffectAcknowledged(SQLiteConnection connection, string localId)
    {
        var effect = connection.Table<LocalPurchaseReturnSupplierEffect>()
            .FirstOrDefault(x => x.PurchaseReturnLocalId == localId);
        if (effect is null) return;
        effect.IsAcknowledged = true;
        effect.PreviousDelta = null;
        effect.UpdatedAtUtc = DateTime.UtcNow;
        connection.Update(effect);
    }

    /// <summary>
    /// The item stays in the queue; because the pending query includes NeedsReview, it is tried
    /// again on the next run.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLiteAsyncConnection db, SyncQueueItem queue, string message)
    {
        queue.Status = "NeedsReview";
        queue.LastError = message;
        await db.UpdateAsync(queue);
    }

    /// <summary>
    /// Returns the "message" property of a JSON error body. It returns null for an empty body,
    /// non-JSON content, a missing property or any read error, including a root that is not an
    /// object, so callers fall back to their default text.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(content)) return null;
            using var document = JsonDocument.Parse(content);
            return document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Only authentication failure uses Fail in PushPendingAsync; its optional counts default to zero.
/// </summary>
public sealed class PurchaseReturnPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static PurchaseReturnPushResult Ok(int pushed, int needsReview) => new()
    {
        Success = true,
        PushedCount = pushed,
        NeedsReviewCount = needsReview,
        Message = "Pending Purchase Returns processed successfully."
    };

    public static PurchaseReturnPushResult Fail(string message, int pushed = 0, int needsReview = 0) => new()
    {
        Success = false,
        Message = message,
        PushedCount = pushed,
        NeedsReviewCount = needsReview
    };
}
