/*
 * Pulls customer and category sale-rule reference data from the server into the local store,
 * starting from a saved cursor. PullAsync checks the session and reads the "SaleReferences"
 * cursor, resetting it to zero while acknowledged customer effects remain. It then passes
 * IncrementalSyncRunner.RunAsync a callback that counts each page it is given and applies it
 * through ApplyPageAsync; the cursor is saved only when the runner reports success. ApplyPageAsync
 * skips customers that still have Pending or NeedsReview Customer queue items. It replaces server
 * balances while keeping each customer's local pending delta less the acknowledged sale and return
 * effects, deletes those effects, and applies the server's deletions.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SaleReferenceSyncService
{
    /// <summary>
    /// Key of the SyncCursor row that holds this pull's position.
    /// </summary>
    private const string CursorName =
        "SaleReferences";

    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public SaleReferenceSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    /// <summary>
    /// Returns the numbers of customers and category rules received, or a failure message; a
    /// failure never saves a new cursor.
    /// </summary>
    public async Task<SaleReferenceSyncResult> PullAsync(
        CancellationToken cancellationToken = default)
    {
        // Without an authenticated session and tenant slug, no request is made and the cursor is
        // left alone.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(
                _authSession.TenantSlug))
        {
            return SaleReferenceSyncResult.Fail(
                "Authenticated session is required.");
        }

        try
        {
            SQLiteAsyncConnection db =
                await _localDatabase.GetConnectionAsync();

            SyncCursor? cursor =
                await db.Table<SyncCursor>()
                    .Where(x => x.EntityName == CursorName)
                    .FirstOrDefaultAsync();

            // A missing or unparseable cursor leaves after at 0, which requests a full pull; for
            // example, no cursor row gives a null value, TryParse fails, and after is 0.
            _ = long.TryParse(
                cursor?.CursorValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out long after);

            // While acknowledged sale or sale-return customer effects are still waiting, the pull
            // restarts from zero. A full snapshot then returns every customer, and ApplyPageAsync
            // can fold those effects into fresh balances and delete them.
            if (after > 0 &&
                (await db.Table<LocalSaleCustomerEffect>().Where(x => x.IsAcknowledged).CountAsync() > 0 ||
                 await db.Table<LocalSaleReturnCustomerEffect>().Where(x => x.IsAcknowledged).CountAsync() > 0))
                after = 0;

            // These count the items received across all pages, including protected customers that
            // ApplyPageAsync skips.
            int customers = 0, rules = 0;
            string endpoint="api/app/" + Uri.EscapeDataString(_authSession.TenantSlug) + "/sync/sale-reference/pull";
            var page=await IncrementalSyncRunner.RunAsync<SaleReferenceSyncResponse>(_apiClient, endpoint,after, async (p, _) => {customers+=p.Customers.Count;rules+=p.CategoryRules.Count; await ApplyPageAsync(db,p);return p.Customers.Count+p.CategoryRules.Count; }, cancellationToken,"customers");
            // On failure the cursor is not moved, so the next pull starts from the same after
            // value; pages already applied stay applied, since each was committed on its own.
            if(!page.Success)return SaleReferenceSyncResult.Fail(page.Message??"Sale reference synchronization failed.");
            // The value is written with the invariant culture so the TryParse above reads it back
            // the same way.
            await db.InsertOrReplaceAsync(new SyncCursor { EntityName=CursorName,CursorValue=page.Cursor.ToString(CultureInfo.InvariantCulture),UpdatedAtUtc=DateTime.UtcNow});
            return SaleReferenceSyncResult.Ok(customers,rules);
        }
        catch (HttpRequestException)
        {
            // Network failures are reported without touching the cursor.
            return SaleReferenceSyncResult.Fail(
                "Unable to connect to server.");
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // Reaching here means a TaskCanceledException while the caller's token is not
            // cancelled, which HttpClient raises on a timeout.
            return SaleReferenceSyncResult.Fail(
                "Sale reference synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller.
            return SaleReferenceSyncResult.Fail(
                "Sale reference synchronization was cancelled.");
        }
        catch
        {
            // Any other error, including database errors and JSON errors, is reported with this
            // generic message and no detail.
            return SaleReferenceSyncResult.Fail(
                "Sale reference synchronization failed.");
        }
    }

    /// <summary>
    /// Applies one page in a single transaction, after reading the queue, balance and effect rows
    /// it needs beforehand.
    /// </summary>
    private static async Task ApplyPageAsync(
        SQLiteAsyncConnection db,
        SaleReferenceSyncResponse p)
    {
        // Holds ids of customers with local changes still waiting; their rows, balances and
        // deletions from the server are skipped so local edits are not overwritten.
        var protectedIds =
            new HashSet<int>();

        foreach (SyncQueueItem item in
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "Customer")
                .ToListAsync())
        {
            string status =
                item.Status ?? string.Empty;

            // Only Pending and NeedsReview items protect a customer; Failed and other states do
            // not.
            if (status != "Pending" &&
                status != "NeedsReview")
            {
                continue;
            }

            // A payload that cannot be read is skipped, so its customer is not protected.
            try
            {
                CustomerPendingPayload? payload =
                    JsonSerializer.Deserialize<
                        CustomerPendingPayload>(
                        item.PayloadJson);

                // Each payload's LocalKey is matched against server customer ids below.
                if (payload is not null)
                {
                    protectedIds.Add(
                        payload.LocalKey);
                }
            }
            catch
            {
            }
        }

        // The existing balance rows are loaded so the local PendingDelta can be kept when the
        // server balance is replaced. For example, ServerBalance 100 with PendingDelta -20 becomes
        // the new server value, and -20 is kept unless an acknowledged effect accounts for it.
        var balanceRows =
            await IncrementalSyncRunner.LoadByIntKeysAsync<
                LocalCustomerBalance>(
                db,
                "CustomerBalances",
                "CustomerId",
                p.Customers.Select(x => x.Id),
                x => x.CustomerId);

        // The server balance already includes the acknowledged sale and sale-return effects, so
        // they come off the pending delta and are deleted below.
        var customerIds = p.Customers.Select(x => x.Id).ToHashSet();
        // All acknowledged effects are loaded, then narrowed in memory to customers on this page,
        // so effects of customers on other pages stay for the page that brings them.
        var acknowledgedSales = (await db.Table<LocalSaleCustomerEffect>()
                .Where(x => x.IsAcknowledged).ToListAsync())
            .Where(x => customerIds.Contains(x.CustomerId)).ToList();
        var acknowledgedReturns = (await db.Table<LocalSaleReturnCustomerEffect>()
                .Where(x => x.IsAcknowledged).ToListAsync())
            .Where(x => customerIds.Contains(x.CustomerId)).ToList();
        // Sums the sale and return effects for each customer; for example, a sale effect of 50 and
        // a return effect of -10 give 40.
        var acknowledgedTotals = acknowledgedSales.Select(x => (x.CustomerId, x.BalanceDelta))
            .Concat(acknowledgedReturns.Select(x => (x.CustomerId, x.BalanceDelta)))
            .GroupBy(x => x.CustomerId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.BalanceDelta));

        // Each customer's new PendingDelta is the stored delta minus that sum; for example, 60
        // minus 40 leaves 20, and a customer with no balance row starts from 0. A page that lists
        // the same customer id twice makes ToDictionary throw, and PullAsync reports that as a
        // general failure.
        var balances =
            p.Customers.ToDictionary(
                x => x.Id,
                x => (balanceRows
                    .GetValueOrDefault(x.Id)?
                    .PendingDelta ?? 0m) -
                    acknowledgedTotals.GetValueOrDefault(x.Id));

        await db.RunInTransactionAsync(c =>
        {
            DateTime now =
                DateTime.UtcNow;

            foreach (
                SaleReferenceCustomerDto x
                in p.Customers)
            {
                // For a protected customer, neither the customer row nor the balance row is
                // written.
                if (protectedIds.Contains(x.Id))
                {
                    continue;
                }

                // InsertOrReplace overwrites the whole local row with the server copy and sets
                // IsDeletedLocally back to false.
                c.InsertOrReplace(
                    new LocalCustomer
                    {
                        ServerId = x.Id,
                        Name = x.Name,
                        IDNumber = x.IDNumber,
                        Email = x.Email,
                        PhoneNumber = x.PhoneNumber,
                        OpeningBalance = x.OpeningBalance,
                        DOB = x.DOB,
                        Country = x.Country,
                        City = x.City,
                        Address = x.Address,
                        BonusBalance = x.BonusBalance,
                        AddedDateTime = x.AddedDateTime,
                        UpdatedDateTime =
                            x.UpdatedDateTime,
                        AddedById = x.AddedById,
                        AddedByName = x.AddedByName,
                        LastChangedTicks =
                            x.ChangedTicks,
                        IsDeletedLocally = false
                    });

                // The balance row is written for every customer that is not protected, replacing
                // ServerBalance while keeping the existing PendingDelta less the folded effects.
                c.InsertOrReplace(
                    new LocalCustomerBalance
                    {
                        CustomerId = x.Id,
                        ServerBalance = x.Balance,
                        PendingDelta =
                            balances[x.Id],
                        LastSyncedAtUtc = now
                    });
            }

            // Those of protected customers stay for a later pull.
            foreach (var effect in acknowledgedSales)
                if (!protectedIds.Contains(effect.CustomerId))
                    c.Delete(effect);
            // Sale-return effects follow the same rule as the sale effects above.
            foreach (var effect in acknowledgedReturns)
                if (!protectedIds.Contains(effect.CustomerId))
                    c.Delete(effect);

            foreach (
                SaleReferenceCategoryRuleDto x
                in p.CategoryRules)
            {
                // Category rules are never protected; the server copy always replaces the local
                // one.
                c.InsertOrReplace(
                    new LocalCategorySaleRule
                    {
                        CategoryId =
                            x.CategoryId,
                        PriceLocked =
                            x.PriceLocked,
                        BonusPercent =
                            x.BonusPercent,
                        LastSyncedAtUtc = now
                    });
            }

            // A deletion of a protected customer is skipped like an update, so the local row
            // remains.
            foreach (
                int id
                in p.DeletedCustomerIds)
            {
                if (protectedIds.Contains(id))
                {
                    continue;
                }

                // Both the customer and its balance row are deleted by the same server id.
                c.Delete<LocalCustomer>(id);
                c.Delete<LocalCustomerBalance>(id);
            }

            foreach (
                int id
                in p.DeletedCategoryRuleIds)
            {
                // Deleted by primary key; an id with no local row changes nothing.
                c.Delete<LocalCategorySaleRule>(
                    id);
            }

        });
    }
}

/// <summary>
/// Fail leaves both counts at zero.
/// </summary>
public sealed class SaleReferenceSyncResult
{
    public bool Success { get; init; }

    public string Message { get; init; } =
        string.Empty;

    public int CustomerCount
    {
        get;
        init;
    }

    public int CategoryRuleCount
    {
        get;
        init;
    }

    public static SaleReferenceSyncResult Ok(
        int c,
        int r) =>
        new()
        {
            Success = true,
            CustomerCount = c,
            CategoryRuleCount = r,
            Message =
                "Sale references synchronized successfully."
        };

    public static SaleReferenceSyncResult Fail(
        string m) =>
        new()
        {
            Success = false,
            Message = m
        };
}
