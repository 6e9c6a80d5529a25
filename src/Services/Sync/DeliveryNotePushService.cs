using System.Net.Http.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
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

    private static async Task MarkNeedsReviewAsync(SQLite.SQLiteAsyncConnection db, SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;
        await db.UpdateAsync(item);
    }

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
    /// The note is read before the transaction, because the transaction body runs on a synchronous
    /// connection.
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
                // The row is kept and stays flagged deleted after the ack, instead of being
                // removed.
                deliveryNote.IsDeletedLocally = true;
                // A zero tick count from the server leaves the existing version unchanged.
                if (changedTicks > 0)
                    deliveryNote.LastChangedTicks = changedTicks;
                connection.Update(deliveryNote);
            }

            // The queue item is removed in the same transaction as the note update, so an ack is
            // never half-applied.
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Makes a note visible again after its delete was not accepted; a missing note is ignored.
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
