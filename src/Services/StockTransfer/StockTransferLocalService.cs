/*
 * Keeps stock transfers in the local SQLite database and queues them for later sync. The read
 * methods build list rows and edit models by joining transfers with local warehouses, stores,
 * products and stock balances, and they flag transfers that still have a queued sync item.
 * SaveAsync and DeleteAsync run under one semaphore and work inside one transaction. There they
 * reverse the PendingDelta changes recorded by the transfer's earlier effect rows, write new
 * header, detail and effect rows, and insert or rewrite the single queue item whose payload
 * carries the transfer's LocalId. The effect rows are a ledger, so a later edit or delete can undo
 * exactly what an earlier save applied.
 */
using Microsoft.Maui.Storage;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;
namespace Mirelin.Maui.Services.StockTransfer;
public sealed class StockTransferLocalService
{
    /// <summary>
    /// The single-permit gate lets only one save or delete of this instance run at a time, so two
    /// writers cannot both read the old effects and then both reverse them.
    /// </summary>
    private const string Module = "StockTransfer"; private readonly LocalDatabase database; private readonly AuthSession session; private readonly SemaphoreSlim gate = new(1,1);
    public StockTransferLocalService(LocalDatabase database, AuthSession session) => (this.database, this.session)=(database,session);
    /// <summary>
    /// The page size is forced to one of 10, 25, 50 or 100, otherwise 10. The page is clamped to
    /// the range 1 to pages. For example, 51 filtered rows at size 25 give 3 pages, and a request
    /// for page 5 becomes page 3 with OFFSET 50. TotalCount ignores the search, and FilteredCount
    /// equals it when the search is blank. The five LIKE patterns come first in the arguments,
    /// followed by LIMIT and OFFSET, which matches the order of the placeholders. ToDictionary
    /// throws if two stores or two warehouses share a ServerId.
    /// </summary>
    public async Task<StockTransferPagedResult> GetPagedListAsync(int page,int pageSize,string? search=null){page=Math.Max(page,1);pageSize=pageSize is 10 or 25 or 50 or 100?pageSize:10;var db=await database.GetConnectionAsync();var q=(search??"").Trim();var total=await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM StockTransfers WHERE IsDeletedLocally=0");const string joins=" FROM StockTransfers t LEFT JOIN Warehouses fw ON fw.ServerId=t.FromWarehouseId LEFT JOIN Stores fs ON fs.ServerId=t.FromStoreId LEFT JOIN Warehouses tw ON tw.ServerId=t.ToWarehouseId LEFT JOIN Stores ts ON ts.ServerId=t.ToStoreId WHERE t.IsDeletedLocally=0";var where=q.Length==0?"":" AND (t.TransferType LIKE ? COLLATE NOCASE OR COALESCE(fw.Name,fs.StoreName,'') LIKE ? COLLATE NOCASE OR COALESCE(tw.Name,ts.StoreName,'') LIKE ? COLLATE NOCASE OR COALESCE(t.Note,'') LIKE ? COLLATE NOCASE OR COALESCE(t.AddedByName,'') LIKE ? COLLATE NOCASE)";var pattern="%"+q+"%";var filterArgs=q.Length==0?Array.Empty<object>():[pattern,pattern,pattern,pattern,pattern];var filtered=q.Length==0?total:await db.ExecuteScalarAsync<int>("SELECT COUNT(*)"+joins+where,filterArgs);var pages=Math.Max(1,(int)Math.Ceiling(filtered/(double)pageSize));page=Math.Min(page,pages);var args=filterArgs.Concat([pageSize,(page-1)*pageSize]).ToArray();var rows=await db.QueryAsync<LocalStockTransfer>("SELECT t.*"+joins+where+" ORDER BY t.TransferDate DESC, t.rowid DESC LIMIT ? OFFSET ?",args);var stores=(await db.Table<LocalStore>().ToListAsync()).ToDictionary(x=>x.ServerId);var warehouses=(await db.Table<LocalWarehouse>().ToListAsync()).ToDictionary(x=>x.ServerId);var pending=await PendingIds(db);string LocationName(int? warehouseId,int? storeId)=> warehouseId is int wid&&warehouses.TryGetValue(wid,out var wh)?wh.Name:(storeId is int sid&&stores.TryGetValue(sid,out var store)?store.StoreName:"—");return new(){Items=rows.Select(x=>new StockTransferListRow{LocalId=x.LocalId,ServerId=x.ServerId,TransferDate=x.TransferDate,TransferType=x.TransferType,FromName=LocationName(x.FromWarehouseId,x.FromStoreId),ToName=LocationName(x.ToWarehouseId,x.ToStoreId),Status=x.Status,Note=x.Note,AddedByName=x.AddedByName,IsPendingSync=pending.Contains(x.LocalId)}).ToList(),Page=page,PageSize=pageSize,TotalCount=total,FilteredCount=filtered,TotalPages=pages};}
    /// <summary>
    /// Loads every non-deleted transfer and filters it in memory, matching case-insensitively on
    /// type, location names and note. The result is sorted newest first. A warehouse id takes
    /// priority over a store id when naming a location, and "—" stands in when neither is found.
    /// </summary>
    public async Task<List<StockTransferListRow>> GetListAsync(string? search=null){var db=await database.GetConnectionAsync();var rows=await db.Table<LocalStockTransfer>().Where(x=>!x.IsDeletedLocally).ToListAsync();var stores=(await db.Table<LocalStore>().ToListAsync()).ToDictionary(x=>x.ServerId);var warehouses=(await db.Table<LocalWarehouse>().ToListAsync()).ToDictionary(x=>x.ServerId);var pending=await PendingIds(db);IEnumerable<StockTransferListRow> q=rows.Select(x=>new StockTransferListRow{LocalId=x.LocalId,ServerId=x.ServerId,TransferDate=x.TransferDate,TransferType=x.TransferType,FromName=LocationName(x.FromWarehouseId,x.FromStoreId),ToName=LocationName(x.ToWarehouseId,x.ToStoreId),Status=x.Status,Note=x.Note,AddedByName=x.AddedByName,IsPendingSync=pending.Contains(x.LocalId)});var needle=(search??"").Trim();if(needle.Length>0)q=q.Where(x=>x.TransferType.Contains(needle,StringComparison.OrdinalIgnoreCase)||x.FromName.Contains(needle,StringComparison.OrdinalIgnoreCase)||x.ToName.Contains(needle,StringComparison.OrdinalIgnoreCase)||(x.Note?.Contains(needle,StringComparison.OrdinalIgnoreCase)??false));return q.OrderByDescending(x=>x.TransferDate).ToList();string LocationName(int? warehouseId,int? storeId)=> warehouseId is int wid&&warehouses.TryGetValue(wid,out var wh)?wh.Name:(storeId is int sid&&stores.TryGetValue(sid,out var st)?st.StoreName:"—");}
    public async Task<List<StockTransferLocationOption>> GetWarehousesAsync()=> (await (await database.GetConnectionAsync()).Table<LocalWarehouse>().OrderBy(x=>x.Name).ToListAsync()).Select(x=>new StockTransferLocationOption{Id=x.ServerId,Name=x.Name}).ToList();
    public async Task<List<StockTransferLocationOption>> GetStoresAsync()=> (await (await database.GetConnectionAsync()).Table<LocalStore>().OrderBy(x=>x.StoreName).ToListAsync()).Select(x=>new StockTransferLocationOption{Id=x.ServerId,Name=x.StoreName}).ToList();
    /// <summary>
    /// The type and id pick the stock balances at one location. Products are matched
    /// case-insensitively on name or code, sorted by name and capped at 50. A product with no
    /// balance row shows 0 available, and a product whose unit is missing shows an empty unit name.
    /// </summary>
    public async Task<List<StockTransferProductOption>> SearchProductsAsync(string type,int id,string? search){var db=await database.GetConnectionAsync();var products=await db.Table<LocalProduct>().Where(x=>!x.IsDeletedLocally&&x.ServerId!=null).ToListAsync();var unitRows=await db.Table<LocalUnit>().ToListAsync();var units=unitRows.ToDictionary(x=>x.ServerId);var balanceRows=await db.Table<LocalStockBalance>().Where(x=>x.LocationType==type&&x.LocationId==id).ToListAsync();var stock=balanceRows.ToDictionary(x=>x.ProductId,x=>x.AvailableQuantity);var q=(search??"").Trim();return products.Where(x=>q.Length==0||x.Name.Contains(q,StringComparison.OrdinalIgnoreCase)||x.Code.Contains(q,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Name).Take(50).Select(x=>new StockTransferProductOption{ProductId=x.ServerId!.Value,Name=x.Name,Code=x.Code,UnitName=units.TryGetValue(x.UnitId,out var u)?u.UnitName:"",UnitCost=x.ProductCost,AvailableStock=stock.GetValueOrDefault(x.ServerId!.Value)}).ToList();}
    /// <summary>
    /// Returns null if the transfer is missing or soft-deleted. The origin counts as a warehouse
    /// when FromWarehouseId is set and as a store otherwise. Its id falls back to 0 when neither id
    /// is set.
    /// </summary>
    public async Task<StockTransferEditModel?> GetForEditAsync(string id){var db=await database.GetConnectionAsync();var x=await db.Table<LocalStockTransfer>().Where(q=>q.LocalId==id).FirstOrDefaultAsync();if(x==null||x.IsDeletedLocally)return null;var details=await db.Table<LocalStockTransferDetail>().Where(d=>d.TransferLocalId==id).ToListAsync();var products=(await db.Table<LocalProduct>().Where(p=>p.ServerId!=null).ToListAsync()).ToDictionary(p=>p.ServerId!.Value);var effects=await db.Table<LocalStockTransferEffect>().Where(e=>e.TransferLocalId==id).ToListAsync();var fromType=x.FromWarehouseId!=null?"Warehouse":"Store";var fromId=x.FromWarehouseId??x.FromStoreId??0;var m=new StockTransferEditModel{LocalId=x.LocalId,ServerId=x.ServerId,BaseServerVersion=x.LastChangedTicks,TransferDate=x.TransferDate,CreatedDate=x.AddedDateTime,Status=x.Status,AddedByName=x.AddedByName,TransferType=x.TransferType,FromWarehouseId=x.FromWarehouseId,FromStoreId=x.FromStoreId,ToWarehouseId=x.ToWarehouseId,ToStoreId=x.ToStoreId,Note=x.Note};
        // This transfer's own effects at the origin are subtracted. They are negative there, so
        // subtracting them adds back the quantity it already holds. For example, 10 on record and
        // an effect of -4 give 14 available for editing.
        foreach(var d in details){products.TryGetValue(d.ProductId,out var p);var available=await Available(db,d.ProductId,fromType,fromId)-effects.Where(e=>e.ProductId==d.ProductId&&e.LocationType==fromType&&e.LocationId==fromId).Sum(e=>e.Delta);m.Details.Add(new(){ProductId=d.ProductId,ProductName=p?.Name??$"Product {d.ProductId}",ProductCode=p?.Code??"",UnitName="",AvailableStock=available,Quantity=d.Quantity,UnitCost=d.UnitCost});}
        return m;}

    /// <summary>
    /// Validation runs before the gate is taken. An edit must keep its type and both locations.
    /// Each line is checked against the origin balance, with this transfer's earlier origin effects
    /// added back as in GetForEditAsync. The first line that is short ends the save, and nothing is
    /// written.
    /// </summary>
    public async Task<StockTransferSaveResult> SaveAsync(StockTransferEditModel m){var invalid=Validate(m);if(invalid!=null)return StockTransferSaveResult.Fail(invalid);await gate.WaitAsync();try{var db=await database.GetConnectionAsync();var existing=string.IsNullOrWhiteSpace(m.LocalId)?null:await db.Table<LocalStockTransfer>().Where(x=>x.LocalId==m.LocalId).FirstOrDefaultAsync();if(m.LocalId!=null&&existing==null)return StockTransferSaveResult.Fail("Stock transfer no longer exists locally.");if(existing!=null&&(existing.TransferType!=m.TransferType||existing.FromWarehouseId!=m.FromWarehouseId||existing.FromStoreId!=m.FromStoreId||existing.ToWarehouseId!=m.ToWarehouseId||existing.ToStoreId!=m.ToStoreId))return StockTransferSaveResult.Fail("Transfer type and locations cannot be changed while editing.");var id=existing?.LocalId??Guid.NewGuid().ToString("N");var old=await db.Table<LocalStockTransferEffect>().Where(x=>x.TransferLocalId==id).ToListAsync();var fromType=m.FromWarehouseId!=null?"Warehouse":"Store";var fromId=m.FromWarehouseId??m.FromStoreId??0;foreach(var l in m.Details){var available=await Available(db,l.ProductId,fromType,fromId)-old.Where(e=>e.ProductId==l.ProductId&&e.LocationType==fromType&&e.LocationId==fromId).Sum(e=>e.Delta);if(available<l.Quantity)return StockTransferSaveResult.Fail($"{l.ProductName} has only {available:N2} available at the origin.");}
// Every save resets TransferDate to now and Status to "Completed". The creator fields are kept
// from the first save. The payload and the queue lookup are prepared before the transaction
// because they use the async connection.
var now=DateTime.Now;var x=existing??new LocalStockTransfer{LocalId=id,AddedDateTime=now};x.TransferType=m.TransferType!;x.FromWarehouseId=m.FromWarehouseId;x.FromStoreId=m.FromStoreId;x.ToWarehouseId=m.ToWarehouseId;x.ToStoreId=m.ToStoreId;x.TransferDate=now;x.Status="Completed";x.Note=m.Note?.Trim();x.UpdatedDateTime=existing==null?null:now;x.AddedById=existing?.AddedById??session.Current?.UserId;x.AddedByName=existing?.AddedByName??session.Current?.FullName;x.IsDeletedLocally=false;var payload=Payload(x,m.Details);var queue=await FindQueue(db,id);
// The order matters: old effects are reversed before their rows are deleted, and the new effects
// are then applied. Each line adds a detail keyed by id and product, plus two effects: minus the
// quantity at the origin and plus it at the destination. An existing queue item keeps its
// OperationType, gets the new payload, returns to Pending and has its error cleared. A new queue
// item is a Create until the transfer has a ServerId.
await db.RunInTransactionAsync(c=>{foreach(var e in old)Delta(c,e,-e.Delta);c.Execute("DELETE FROM StockTransferEffects WHERE TransferLocalId=?",id);c.Execute("DELETE FROM StockTransferDetails WHERE TransferLocalId=?",id);if(existing==null)c.Insert(x);else c.Update(x);foreach(var l in m.Details){c.Insert(new LocalStockTransferDetail{DetailKey=id+":"+l.ProductId,TransferLocalId=id,ProductId=l.ProductId,Quantity=l.Quantity,UnitCost=l.UnitCost,Subtotal=l.Subtotal});Effect(c,id,l.ProductId,fromType,fromId,-l.Quantity);var toType=m.ToWarehouseId!=null?"Warehouse":"Store";Effect(c,id,l.ProductId,toType,m.ToWarehouseId??m.ToStoreId??0,l.Quantity);}var json=JsonSerializer.Serialize(payload);if(queue==null)c.Insert(new SyncQueueItem{OperationId=Guid.NewGuid().ToString("N"),Module=Module,OperationType=x.ServerId==null?"Create":"Update",PayloadJson=json,Status="Pending",CreatedAtUtc=DateTime.UtcNow});else{queue.PayloadJson=json;queue.Status="Pending";queue.LastError=null;c.Update(queue);}});return StockTransferSaveResult.Ok(id);}finally{gate.Release();}}
    /// <summary>
    /// A missing transfer fails. A transfer that is already soft-deleted is not rejected, and its
    /// effects are reversed again if any remain.
    /// </summary>
    public async Task<StockTransferSaveResult> DeleteAsync(string id){await gate.WaitAsync();try{var db=await database.GetConnectionAsync();var x=await db.Table<LocalStockTransfer>().Where(q=>q.LocalId==id).FirstOrDefaultAsync();if(x==null)return StockTransferSaveResult.Fail("Stock transfer not found.");var effects=await db.Table<LocalStockTransferEffect>().Where(e=>e.TransferLocalId==id).ToListAsync();var queue=await FindQueue(db,id);
// A transfer that never reached the server is removed entirely along with its queue item. A synced
// one is soft-deleted instead, and its queue item is inserted or turned into a Delete whose
// payload has no detail lines.
await db.RunInTransactionAsync(c=>{foreach(var e in effects)Delta(c,e,-e.Delta);c.Execute("DELETE FROM StockTransferEffects WHERE TransferLocalId=?",id);if(x.ServerId==null){c.Execute("DELETE FROM StockTransferDetails WHERE TransferLocalId=?",id);c.Delete(x);if(queue!=null)c.Delete(queue);}else{x.IsDeletedLocally=true;c.Update(x);var json=JsonSerializer.Serialize(Payload(x,[]));if(queue==null)c.Insert(new SyncQueueItem{OperationId=Guid.NewGuid().ToString("N"),Module=Module,OperationType="Delete",PayloadJson=json,Status="Pending",CreatedAtUtc=DateTime.UtcNow});else{queue.OperationType="Delete";queue.PayloadJson=json;queue.Status="Pending";c.Update(queue);}}});return StockTransferSaveResult.Ok(id);}finally{gate.Release();}}
    /// <summary>
    /// Rejects an empty line list, a non-positive product id or quantity, and a product that
    /// appears twice. Unique products keep the detail keys of the form id:product distinct.
    /// </summary>
    private static string? Validate(StockTransferEditModel m){if(m.Details.Count==0)return"Add at least one product.";if(m.Details.Any(x=>x.ProductId<=0||!(x.Quantity>0))||m.Details.Select(x=>x.ProductId).Distinct().Count()!=m.Details.Count)return"Products and quantities are invalid.";return IsOriginDestinationValid(m)?null:"Select valid, different origin and destination locations.";}
    /// <summary>
    /// The type is matched in lower case. For same-kind transfers only inequality of the two ids is
    /// checked, so 3 to 3 fails. Mixed-kind transfers need both ids set.
    /// </summary>
    private static bool IsOriginDestinationValid(StockTransferEditModel m)=> (m.TransferType?.ToLower()) switch
    {
        "warehousetowarehouse" => m.FromWarehouseId!=m.ToWarehouseId, "warehousetostore" => m.FromWarehouseId!=null&&m.ToStoreId!=null, "storetowarehouse" => m.FromStoreId!=null&&m.ToWarehouseId!=null, "storetostore" => m.FromStoreId!=m.ToStoreId, _ => false
    };
    /// <summary>
    /// The display label is "ST-" plus the ServerId when it is positive. Otherwise it is "LOCAL-"
    /// plus the first eight characters of the LocalId, uppercased.
    /// </summary>
    private static StockTransferPendingPayload Payload(LocalStockTransfer x,List<StockTransferEditLine> lines)=>new(){LocalId=x.LocalId,ServerId=x.ServerId,BaseServerVersion=x.LastChangedTicks,TransferType=x.TransferType,FromWarehouseId=x.FromWarehouseId,FromStoreId=x.FromStoreId,ToWarehouseId=x.ToWarehouseId,ToStoreId=x.ToStoreId,TransferDate=x.TransferDate,Note=x.Note,DisplayLabel=x.ServerId>0?$"ST-{x.ServerId}":"LOCAL-"+x.LocalId[..8].ToUpperInvariant(),Details=lines.Select(l=>new StockTransferPendingLine{ProductId=l.ProductId,Quantity=l.Quantity,UnitCost=l.UnitCost}).ToList()};
    /// <summary>
    /// Returns the AvailableQuantity of the matching balance row, or 0 when there is no row.
    /// </summary>
    private static async Task<decimal> Available(SQLiteAsyncConnection db,int productId,string locationType,int locationId)=>(await db.Table<LocalStockBalance>().Where(x=>x.ProductId==productId&&x.LocationType==locationType&&x.LocationId==locationId).FirstOrDefaultAsync())?.AvailableQuantity??0;
    /// <summary>
    /// The effect key joins the transfer id with the balance key, so there is one effect per
    /// balance per transfer. The balance is adjusted before the effect row is inserted.
    /// </summary>
    private static void Effect(SQLiteConnection c,string id,int productId,string locationType,int locationId,decimal delta){var balanceKey=LocalStockBalance.BuildKey(productId,locationType,locationId);var e=new LocalStockTransferEffect{EffectKey=id+":"+balanceKey,TransferLocalId=id,BalanceKey=balanceKey,ProductId=productId,LocationType=locationType,LocationId=locationId,Delta=delta};Delta(c,e,delta);c.Insert(e);}
    /// <summary>
    /// Adds the delta to PendingDelta and creates the balance row if it is missing. For example,
    /// PendingDelta 0 with delta -4 becomes -4, and a later reversal with +4 brings it back to 0.
    /// </summary>
    private static void Delta(SQLiteConnection c,LocalStockTransferEffect e,decimal delta){var x=c.Find<LocalStockBalance>(e.BalanceKey)??new LocalStockBalance{BalanceKey=e.BalanceKey,ProductId=e.ProductId,LocationType=e.LocationType,LocationId=e.LocationId};x.PendingDelta+=delta;if(c.Find<LocalStockBalance>(e.BalanceKey)==null)c.Insert(x);else c.Update(x);}
    /// <summary>
    /// Scans every queue item of this module and returns the first one whose payload LocalId
    /// matches. Payloads that fail to parse are skipped.
    /// </summary>
    private static async Task<SyncQueueItem?> FindQueue(SQLiteAsyncConnection db,string id){foreach(var q in await db.Table<SyncQueueItem>().Where(x=>x.Module==Module).ToListAsync())try{if(JsonSerializer.Deserialize<StockTransferPendingPayload>(q.PayloadJson)?.LocalId==id)return q;}catch{}return null;}
    /// <summary>
    /// Collects the LocalIds from all queue items of this module, whatever their status, skipping
    /// any payload that fails to parse.
    /// </summary>
    private static async Task<HashSet<string>> PendingIds(SQLiteAsyncConnection db){var s=new HashSet<string>();foreach(var q in await db.Table<SyncQueueItem>().Where(x=>x.Module==Module).ToListAsync())try{var id=JsonSerializer.Deserialize<StockTransferPendingPayload>(q.PayloadJson)?.LocalId;if(id!=null)s.Add(id);}catch{}return s;}
    /// <summary>
    /// Only the exact lower-case keys are translated. Any other value is returned unchanged.
    /// </summary>
    public static string TypeLabel(string t)=>t switch{"warehousetowarehouse"=>"Warehouse → Warehouse","warehousetostore"=>"Warehouse → Store","storetowarehouse"=>"Store → Warehouse","storetostore"=>"Store → Store",_=>t};
}
