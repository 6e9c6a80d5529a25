/*
 * Pulls Delivery Notes for the signed-in tenant from the server page by page and mirrors them into
 * the local SQLite store. PullAsync reads the stored cursor and hands each page from
 * IncrementalSyncRunner to ApplyPageAsync. It writes the new cursor only after the runner reports
 * success, so a failed run leaves the cursor where it was. ApplyPageAsync upserts notes, replaces
 * their detail lines and removes deleted notes in one transaction. It skips any note whose local
 * ID the runner reports as protected.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using System.Globalization;
using System.Net.Http;

namespace Mirelin.Maui.Services.Sync
{
    public sealed class DeliveryNoteSyncService
    {
        private const string CursorName = "DeliveryNotes";
        private readonly ApiClient _apiClient;
        private readonly AuthSession _authSession;
        private readonly LocalDatabase _localDatabase;
        public DeliveryNoteSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase) { _apiClient = apiClient; _authSession = authSession; _localDatabase = localDatabase; }

        public async Task<DeliveryNoteSyncResult> PullAsync(CancellationToken cancellationToken = default)
        {
            if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug)) return DeliveryNoteSyncResult.Fail("Authenticated session is required.");
            // An HTTP timeout arrives as TaskCanceledException while the caller's token is not
            // cancelled, so the filter reports it as a timeout. A cancellation the caller asked
            // for falls to the OperationCanceledException handler. Any other exception, including
            // a failed database write, becomes a generic failure.
            try
            {
                var db = await _localDatabase.GetConnectionAsync();
                // A missing cursor row, or a value that does not parse as an invariant-culture
                // integer, gives since = 0. A stored "12345" gives 12345.
                var since = long.TryParse((await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync())?.CursorValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0L;
                // The page callback captures this counter and adds to it on every page. It counts
                // every snapshot received, including ones ApplyPageAsync later skips.
                int details = 0;
                var url = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/delivery-notes/pull";
                // The callback counts the page's snapshots before applying the page, then returns
                // ApplyPageAsync's note count to the runner.
                var result = await IncrementalSyncRunner.RunAsync<DeliveryNoteSyncResponse>(_apiClient, url, since, async (p,_)=> { details += p.DetailSnapshots.Count; return await ApplyPageAsync(db,p); }, cancellationToken, "records");
                // Item1 is the success flag and Item2 its message. On failure the cursor row is
                // not written.
                if (!result.Item1) return DeliveryNoteSyncResult.Fail(result.Item2 ?? "Delivery Note synchronization failed.");
                // Item3 is saved as the next cursor under the same entity name that was read
                // above.
                await db.InsertOrReplaceAsync(new SyncCursor { EntityName = CursorName, CursorValue = result.Item3.ToString(CultureInfo.InvariantCulture), UpdatedAtUtc = DateTime.UtcNow });
                // Item4 is reported as the Delivery Note count.
                return DeliveryNoteSyncResult.Ok(result.Item4, details);
            }
            catch (HttpRequestException) { return DeliveryNoteSyncResult.Fail("Unable to connect to server."); }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return DeliveryNoteSyncResult.Fail("Delivery Note synchronization timed out."); }
            catch (OperationCanceledException) { return DeliveryNoteSyncResult.Fail("Delivery Note synchronization was cancelled."); }
            catch { return DeliveryNoteSyncResult.Fail("Delivery Note synchronization failed."); }
        }

        private static async Task<int> ApplyPageAsync(SQLite.SQLiteAsyncConnection db, DeliveryNoteSyncResponse p)
        {
            var protectedIds = await IncrementalSyncRunner.ProtectedLocalIdsAsync(db, "DeliveryNote");
            // Existing local notes are loaded in one lookup for both the upserted and the deleted
            // server IDs.
            var map = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalDeliveryNote>(db, CursorName, p.DeliveryNotes.Select(x => x.Id).Concat(p.DeletedDeliveryNoteIds), x => x.ServerId);
            var rows = p.DeliveryNotes.Select(i => (i, Local: map.GetValueOrDefault(i.Id))).ToList();
            // Existing notes keep their local ID, and new ones get a fresh 32-character GUID.
            // Duplicate server IDs in one page make ToDictionary throw, which PullAsync turns into
            // a failure result.
            var localIds = rows.ToDictionary(x => x.i.Id, x => x.Local?.LocalId ?? Guid.NewGuid().ToString("N"));
            // Deleted IDs with no local row are ignored. Distinct keeps a repeated ID from being
            // deleted twice.
            var deleted = p.DeletedDeliveryNoteIds.Distinct().Select(id => map.GetValueOrDefault(id)).Where(x => x != null).Cast<LocalDeliveryNote>().ToList();
            await db.RunInTransactionAsync(c =>
            {
                foreach (var q in rows)
                {
                    var i = q.i; var localId = localIds[i.Id];
                    // Only an existing note can be protected, because a newly generated ID cannot
                    // be in the set. A protected note keeps its local values.
                    if (q.Local != null && protectedIds.Contains(localId)) continue;
                    // The server copy overwrites every mapped field and clears IsDeletedLocally.
                    c.InsertOrReplace(new LocalDeliveryNote
                    {
                        LocalId = localId,
                        ServerId = i.Id, CustomerId = i.CustomerId, DeliveryLocation = i.DeliveryLocation,
                        DeliveryCharge = i.DeliveryCharge, AdditionalCharges = i.AdditionalCharges,
                        HandlingCost = i.HandlingCost, TotalAmount = i.TotalAmount, DeliveryStatus = i.DeliveryStatus,
                        ExpectedDeliveryDate = i.ExpectedDeliveryDate, PaymentMethod = i.PaymentMethod,
                        RiderName = i.RiderName, RiderLicenseNumber = i.RiderLicenseNumber, Remarks = i.Remarks,
                        CreatedDate = i.CreatedDate, LastUpdatedDate = i.LastUpdatedDate,
                        CreatedbyUserId = i.CreatedbyUserId, CreatedbyName = i.CreatedbyName,
                        IsDeletedLocally = false, LastChangedTicks = i.ChangedTicks
                    });
                }

                foreach (var s in p.DetailSnapshots)
                {
                    // A snapshot is applied only when its parent note is in this page and is not
                    // protected.
                    if (!localIds.TryGetValue(s.DeliveryNoteId, out var localParentId) || protectedIds.Contains(localParentId)) continue;
                    // Each snapshot replaces the parent's whole detail list, so lines missing from
                    // it are removed locally.
                    c.Execute("DELETE FROM DeliveryNoteDetails WHERE DeliveryNoteLocalId = ?", localParentId);
                    // Server details get a local ID built from their server ID; for example,
                    // detail 17 becomes server-17.
                    foreach (var d in s.Details)
                        c.Insert(new LocalDeliveryNoteDetail
                        {
                            LocalId = $"server-{d.Id}",
                            ServerId = d.Id,
                            DeliveryNoteLocalId = localParentId,
                            ItemName = d.ItemName,
                            SerialNo = d.SerialNo,
                            UnitPrice = d.UnitPrice,
                            Quantity = d.Quantity,
                            Discount = d.Discount,
                            Tax = d.Tax,
                            Subtotal = d.Subtotal
                        });
                }

                // Deletions run last in the transaction, after upserts and detail replacement. A
                // note's details are removed before the note itself.
                foreach (var x in deleted)
                {
                    if (protectedIds.Contains(x.LocalId)) continue;
                    c.Execute(
                        "DELETE FROM DeliveryNoteDetails WHERE DeliveryNoteLocalId = ?",
                        x.LocalId);
                    c.Delete(x);
                }
            });
            // The count includes notes that were skipped as protected.
            return p.DeliveryNotes.Count;
        }
    }
}
