/*
 * Pulls quotation changes from the server into the local SQLite store one page at a time, and
 * sends no local quotation edits back. PullAsync checks the session and reads the saved cursor. It
 * then hands each page to IncrementalSyncRunner, whose callback counts detail snapshots and writes
 * the page through ApplyPageAsync. The cursor is stored only after the runner reports success, so
 * a failed run starts again from the old position. Quotations whose local ids are in the protected
 * set for the "Quotation" module keep their local rows and details.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

/// <summary>Downloads quotations and returned detail snapshots from Quotation API. It never pushes quotation changes.</summary>
public sealed class QuotationSyncService
{
    /// <summary>
    /// Key of this service's SyncCursor row, also passed to LoadByServerIdsAsync; unlike the
    /// reference cursor it does not include the tenant.
    /// </summary>
    private const string CursorName = "Quotations";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public QuotationSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<QuotationSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        // The tenant slug is checked here because it is placed in the request path below.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return QuotationSyncResult.Fail("Authenticated session is required.");

        // A TaskCanceledException while the caller's token is not cancelled is reported as a
        // timeout; once the token is cancelled it reaches the OperationCanceledException clause,
        // which it derives from, and is reported as cancelled.
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var cursor = await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync();
            // A missing row or unparsable value leaves current at 0, so the pull starts from the
            // beginning.
            long.TryParse(cursor?.CursorValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current);
            var detailCount = 0;
            var path = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug!)}/sync/quotations/pull";
            var result = await IncrementalSyncRunner.RunAsync<QuotationSyncResponse>(
                _apiClient,
                path,
                current,
                async (p, _) =>
                {
                    // Counted before the page is applied, so snapshots that ApplyPageAsync skips
                    // for protected or absent quotations still add to the reported total.
                    detailCount += p.DetailSnapshots.Count;
                    return await ApplyPageAsync(db, p);
                },
                cancellationToken,
                "records");
            if (!result.Success)
                return QuotationSyncResult.Fail(result.Message ?? "Quotation synchronization failed.");
            // Written only after every page succeeded, using invariant culture so the cursor
            // parses back on any device locale.
            await db.InsertOrReplaceAsync(new SyncCursor { EntityName = CursorName, CursorValue = result.Cursor.ToString(CultureInfo.InvariantCulture), UpdatedAtUtc = DateTime.UtcNow });
            return QuotationSyncResult.Ok(result.Count, detailCount, false);
        }
        catch (HttpRequestException) { return QuotationSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return QuotationSyncResult.Fail("Quotation synchronization timed out."); }
        catch (OperationCanceledException) { return QuotationSyncResult.Fail("Quotation synchronization was cancelled."); }
        catch { return QuotationSyncResult.Fail("Quotation synchronization failed."); }
    }

    /// <summary>
    /// Writes one page in a single transaction and returns the number of quotations the page
    /// carried, including ones skipped as protected.
    /// </summary>
    private static async Task<int> ApplyPageAsync(SQLiteAsyncConnection db, QuotationSyncResponse p)
    {
        var protectedIds = await IncrementalSyncRunner.ProtectedLocalIdsAsync(db, "Quotation");
        var map = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalQuotation>(
            db, CursorName, p.Quotations.Select(x => x.Id).Concat(p.DeletedQuotationIds), x => x.ServerId);
        var rows = p.Quotations.Select(i => new { Incoming = i, Local = map.GetValueOrDefault(i.Id) }).ToList();
        // Existing quotations keep their local id and new ones get a 32-digit GUID, so detail
        // snapshots can attach to a quotation created in the same page; ToDictionary throws if a
        // page lists the same quotation id twice.
        var localIds = rows.ToDictionary(x => x.Incoming.Id, x => x.Local?.LocalId ?? Guid.NewGuid().ToString("N"));
        // Deleted ids with no local row are dropped, and Distinct keeps one id from being deleted
        // twice.
        var deleted = p.DeletedQuotationIds.Distinct().Select(id => map.GetValueOrDefault(id)).Where(x => x != null)!.Cast<LocalQuotation>().ToList();

        await db.RunInTransactionAsync(c =>
        {
            foreach (var q in rows)
            {
                var item = q.Incoming;
                var localId = localIds[item.Id];
                // A new row has a fresh GUID that cannot be protected, so only existing rows are
                // checked.
                if (q.Local != null && protectedIds.Contains(localId)) continue;
                c.InsertOrReplace(new LocalQuotation
                {
                    LocalId = localId, ServerId = item.Id, QuotationDate = item.QuotationDate, CustomerId = item.CustomerId, StoreId = item.StoreId,
                    OrderTax = item.OrderTax, Discount = item.Discount, ShippingCost = item.ShippingCost, TotalCost = item.TotalCost,
                    QuotationStatus = item.QuotationStatus, ExpirationDate = item.ExpirationDate, PaymentType = item.PaymentType,
                    BankAccountId = item.BankAccountId, Note = item.Note, AddedDateTime = item.AddedDateTime, UpdatedDateTime = item.UpdatedDateTime,
                    CreatedbyUserId = item.CreatedbyUserId, CreatedbyName = item.CreatedbyName, IsDeletedLocally = false, LastChangedTicks = item.ChangedTicks
                });
            }
            foreach (var snapshot in p.DetailSnapshots)
            {
                // A snapshot is applied only when its quotation is in this page's Quotations list,
                // since localIds holds only those ids.
                if (!localIds.TryGetValue(snapshot.QuotationId, out var localQuotationId) || protectedIds.Contains(localQuotationId)) continue;
                // Details are replaced wholesale: all lines for the quotation are removed and the
                // snapshot's lines are inserted with local ids of the form "server-{id}".
                c.Execute("DELETE FROM QuotationDetails WHERE QuotationLocalId = ?", localQuotationId);
                foreach (var detail in snapshot.Details)
                    c.Insert(new LocalQuotationDetail
                    {
                        LocalId = $"server-{detail.Id}", ServerId = detail.Id, QuotationLocalId = localQuotationId, ProductName = detail.ProductName,
                        SerialNo = detail.SerialNo, NetUnitPrice = detail.NetUnitPrice, Quantity = detail.Quantity, LineDiscount = detail.LineDiscount,
                        Tax = detail.Tax, Subtotal = detail.Subtotal
                    });
            }
            foreach (var local in deleted)
            {
                if (protectedIds.Contains(local.LocalId)) continue;
                // Details go first so no lines are left pointing at the removed quotation.
                c.Execute("DELETE FROM QuotationDetails WHERE QuotationLocalId = ?", local.LocalId);
                c.Delete(local);
            }
        });
        return p.Quotations.Count;
    }
}

/// <summary>
/// Outcome returned to callers; on failure only Success and Message are set.
/// </summary>
public sealed class QuotationSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int QuotationCount { get; init; }
    public int DetailSnapshotCount { get; init; }
    public bool ProtectedQuotationSkipped { get; init; }

    /// <summary>
    /// The skipped flag picks the message; PullAsync passes false.
    /// </summary>
    public static QuotationSyncResult Ok(int c, int d, bool skipped = false) => new()
    {
        Success = true,
        QuotationCount = c,
        DetailSnapshotCount = d,
        ProtectedQuotationSkipped = skipped,
        Message = skipped ? "Quotations synchronized. Pending local changes were preserved." : "Quotations synchronized successfully."
    };

    public static QuotationSyncResult Fail(string m) => new() { Success = false, Message = m };
}
