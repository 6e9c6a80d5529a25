/*
 * Keeps a local SQLite store of purchase returns that can be listed, searched and deleted offline,
 * with changes sent to a server later through a sync queue. Listing counts the rows, pages them
 * and fills in supplier and warehouse names from local tables. Deletion hard-deletes a return that
 * has no ServerId. A return that has one is flagged as deleted and a Delete operation is queued.
 * Both delete paths keep pending stock and supplier balance deltas in step through per-return
 * effect rows, and all of these writes happen inside one transaction.
 */
using System.Linq;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.PurchaseReturn;

namespace Mirelin.Maui.Services.PurchaseReturn;

public sealed class PurchaseReturnLocalService
{
    private readonly LocalDatabase _localDatabase;
    public PurchaseReturnLocalService(LocalDatabase localDatabase){ _localDatabase=localDatabase; }
    public async Task<PurchaseReturnPagedResult> GetPagedListAsync(int page,int pageSize=10,string? search=null)
    {
        // A page below 1 becomes 1, and any page size other than 10, 25, 50 or 100 falls back to
        // 10.
        page=Math.Max(page,1); pageSize=pageSize is 10 or 25 or 50 or 100 ? pageSize : 10;
        // TotalCount ignores the search, so it counts every row that is not flagged as deleted.
        var db=await _localDatabase.GetConnectionAsync(); int totalCount=await db.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM PurchaseReturns WHERE IsDeletedLocally = 0");
        var whereSql="WHERE pr.IsDeletedLocally = 0"; var args=new List<object>();
        // The trimmed, lowercased term is wrapped in % and bound four times, once per placeholder.
        // For example " Acme " becomes "%acme%". ServerId is cast to text so a search for digits
        // can match the id.
        if(!string.IsNullOrWhiteSpace(search)){var k="%"+search.Trim().ToLowerInvariant()+"%"; whereSql+=" AND\n(\n    LOWER(IFNULL(s.Name, '')) LIKE ?\n    OR LOWER(IFNULL(s.PhoneNumber, '')) LIKE ?\n    OR LOWER(IFNULL(w.Name, '')) LIKE ?\n    OR IFNULL(CAST(pr.ServerId AS TEXT), '') LIKE ?\n)";args.Add(k);args.Add(k);args.Add(k);args.Add(k);}
        var filteredCount=await db.ExecuteScalarAsync<int>("SELECT COUNT(1)\nFROM PurchaseReturns pr\nLEFT JOIN Suppliers s ON s.ServerId = pr.SupplierId\nLEFT JOIN Warehouses w ON w.ServerId = pr.WarehouseId\n"+whereSql,args.ToArray());
        // Example: 23 matches with pageSize 10 gives 3 pages, so a requested page 5 becomes 3 with
        // offset 20. Zero matches still give one page.
        var totalPages=filteredCount==0?1:(int)Math.Ceiling(filteredCount/(double)pageSize); page=Math.Min(page,totalPages); var offset=(page-1)*pageSize;
        // Search values come first and LIMIT and OFFSET come last, matching the order of the ?
        // placeholders in the SQL.
        var queryArgs=new List<object>(args){pageSize,offset};
        // A null ServerId is sorted as int.MaxValue, so returns not yet on the server come first.
        // Ties are ordered by newest AddedDateTime.
        var rows=await db.QueryAsync<LocalPurchaseReturn>("SELECT pr.*\nFROM PurchaseReturns pr\nLEFT JOIN Suppliers s ON s.ServerId = pr.SupplierId\nLEFT JOIN Warehouses w ON w.ServerId = pr.WarehouseId\n"+whereSql+"\nORDER BY COALESCE(pr.ServerId, 2147483647) DESC, pr.AddedDateTime DESC\nLIMIT ? OFFSET ?",queryArgs.ToArray());
        // Every local supplier and warehouse is loaded into memory. ToDictionary throws if two
        // rows share a ServerId.
        var supplierMap=(await db.Table<LocalSupplier>().ToListAsync()).ToDictionary(x=>x.ServerId); var warehouseMap=(await db.Table<LocalWarehouse>().ToListAsync()).ToDictionary(x=>x.ServerId);
        // A missing supplier or warehouse, or a blank AddedByName, shows as "N/A". A missing
        // supplier phone becomes an empty string.
        return new PurchaseReturnPagedResult{Items=rows.Select(x=>{supplierMap.TryGetValue(x.SupplierId,out var supplier);warehouseMap.TryGetValue(x.WarehouseId,out var warehouse);return new PurchaseReturnListItem{LocalId=x.LocalId,ServerId=x.ServerId,ReturnDate=x.ReturnDate,AddedByName=string.IsNullOrWhiteSpace(x.AddedByName)?"N/A":x.AddedByName,SupplierName=supplier?.Name??"N/A",SupplierPhone=supplier?.PhoneNumber??string.Empty,WarehouseName=warehouse?.Name??"N/A",Status=x.Status,TotalCost=x.TotalCost,RefundedAmount=x.RefundedAmount,PaymentStatus=x.PaymentStatus};}).ToList(),Page=page,PageSize=pageSize,TotalCount=totalCount,FilteredCount=filteredCount,TotalPages=totalPages};
    }

    /// <summary>
    /// Returns Ok(true) when the return was removed outright and Ok(false) when it was flagged and
    /// a Delete was queued.
    /// </summary>
    public async Task<PurchaseReturnDeleteResult> DeleteAsync(string localId)
    {
        if(string.IsNullOrWhiteSpace(localId)) return PurchaseReturnDeleteResult.Fail("Invalid Purchase Return.");
        var db=await _localDatabase.GetConnectionAsync(); var item=await db.Table<LocalPurchaseReturn>().Where(x=>x.LocalId==localId && !x.IsDeletedLocally).FirstOrDefaultAsync(); if(item is null) return PurchaseReturnDeleteResult.Fail("Purchase Return not found.");
        var queued=await db.Table<SyncQueueItem>().Where(x=>x.Module=="PurchaseReturn").ToListAsync(); SyncQueueItem? existingQueue=null;
        // Finds the first Pending or NeedsReview queue item whose payload LocalId matches exactly.
        // Payloads that fail to deserialize are skipped.
        foreach(var q in queued.Where(x=>x.Status is "Pending" or "NeedsReview")){ try{var p=JsonSerializer.Deserialize<PurchaseReturnPendingPayload>(q.PayloadJson); if(p is not null && string.Equals(p.LocalId,localId,StringComparison.Ordinal)){existingQueue=q;break;}}catch{} }
        if(existingQueue?.Status=="NeedsReview") return PurchaseReturnDeleteResult.Fail("This Purchase Return has a sync conflict. Resolve synchronization before deleting it.");
        // When AttemptCount is above zero a send has already been tried, so the row is neither
        // removed nor rewritten until sync finishes.
        if(existingQueue is not null && existingQueue.AttemptCount>0) return PurchaseReturnDeleteResult.Fail("This Purchase Return has a previously attempted sync. Synchronize it first, then delete it.");
        if(item.ServerId is null)
        {
            // Each effect's delta is reversed before the effect row is deleted, so the balances
            // lose exactly what this return added. The queue entry, details and header go in the
            // same transaction.
            await db.RunInTransactionAsync(connection=>{if(existingQueue is not null)connection.Delete(existingQueue); RemoveStockEffects(connection,item.LocalId); RemoveSupplierEffect(connection,item.LocalId); connection.Execute("DELETE FROM PurchaseReturnDetails WHERE PurchaseReturnLocalId = ?",item.LocalId); connection.Delete(item);});
            return PurchaseReturnDeleteResult.Ok(true);
        }
        // An acknowledged effect means the server accepted a change whose balance refresh has not
        // arrived yet, so deleting is refused.
        if(await db.Table<LocalPurchaseReturnStockEffect>().Where(x=>x.PurchaseReturnLocalId==item.LocalId && x.IsAcknowledged).CountAsync()>0) return PurchaseReturnDeleteResult.Fail("This Purchase Return was synchronized but Stock refresh is still pending. Synchronize again before deleting it.");
        if(await db.Table<LocalPurchaseReturnSupplierEffect>().Where(x=>x.PurchaseReturnLocalId==item.LocalId && x.IsAcknowledged).CountAsync()>0) return PurchaseReturnDeleteResult.Fail("This Purchase Return was synchronized but Supplier balance refresh is still pending. Synchronize again before deleting it.");
        var details=await db.Table<LocalPurchaseReturnDetail>().Where(x=>x.PurchaseReturnLocalId==item.LocalId).ToListAsync();
        // LastChangedTicks is sent as BaseServerVersion. Details are loaded but are not part of
        // the payload.
        var payload=new PurchaseReturnPendingPayload{LocalId=item.LocalId,ServerId=item.ServerId,BaseServerVersion=item.LastChangedTicks,ReturnDate=item.ReturnDate,SupplierId=item.SupplierId,WarehouseId=item.WarehouseId,Status=item.Status,PaymentStatus=item.PaymentStatus,PaymentType=item.PaymentType};
        // The flag is set in memory here and saved by the Update inside the transaction.
        var payloadJson=JsonSerializer.Serialize(payload); item.IsDeletedLocally=true;
        await db.RunInTransactionAsync(connection=>{connection.Update(item); ApplyStockEffectsForDelete(connection,item,details); ApplySupplierEffectForDelete(connection,item);
            // An existing pending entry is turned into a Delete with a new OperationId and a
            // cleared attempt history, so one queue row stays per return.
            if(existingQueue is not null){existingQueue.OperationId=Guid.NewGuid().ToString("N");existingQueue.OperationType="Delete";existingQueue.PayloadJson=payloadJson;existingQueue.Status="Pending";existingQueue.AttemptCount=0;existingQueue.LastAttemptAtUtc=null;existingQueue.LastError=null;connection.Update(existingQueue);}
            else connection.Insert(new SyncQueueItem{OperationId=Guid.NewGuid().ToString("N"),Module="PurchaseReturn",OperationType="Delete",PayloadJson=payloadJson,Status="Pending",CreatedAtUtc=DateTime.UtcNow});});
        return PurchaseReturnDeleteResult.Ok(false);
    }

    /// <summary>
    /// For each product found in the existing effects or the details, the effect's Delta is moved
    /// to +BaseQuantity if the baseline was Completed, and to 0 otherwise. Only the difference is
    /// added to pending stock. Example: there is no effect, the detail quantity is 4 and the status
    /// is Completed, so old is 0, newDelta is 4 and pending stock rises by 4.
    /// </summary>
    private static void ApplyStockEffectsForDelete(SQLite.SQLiteConnection connection, LocalPurchaseReturn item, IReadOnlyList<LocalPurchaseReturnDetail>? details)
    {
        var effects=connection.Table<LocalPurchaseReturnStockEffect>().Where(x=>x.PurchaseReturnLocalId==item.LocalId).ToList().ToDictionary(x=>x.ProductId);
        // When a product appears on several details, only the first detail supplies the quantity.
        var detailMap=(details??Array.Empty<LocalPurchaseReturnDetail>()).GroupBy(x=>x.ProductId).ToDictionary(g=>g.Key,g=>g.First());
        foreach(var productId in effects.Keys.Union(detailMap.Keys).ToList())
        {
            effects.TryGetValue(productId,out var effect); detailMap.TryGetValue(productId,out var detail);
            // Throwing here aborts the surrounding transaction, so none of the delete's writes are
            // kept.
            if(effect?.IsAcknowledged==true) throw new InvalidOperationException("Purchase Return Stock is awaiting server refresh.");
            // Stored baseline values take precedence. The current detail quantity and status are
            // used only when no effect exists.
            var old=effect?.Delta??0m; var baseQty=effect?.BaseQuantity ?? detail?.Quantity ?? 0m; var baseWas=effect?.BaseWasCompleted ?? string.Equals(item.Status,"Completed",StringComparison.OrdinalIgnoreCase);
            var newDelta= -(baseWas?-baseQty:0m);
            AddStockPendingDelta(connection,productId,item.WarehouseId,newDelta-old);
            effect ??= new LocalPurchaseReturnStockEffect{EffectKey=LocalPurchaseReturnStockEffect.BuildKey(item.LocalId,productId,item.WarehouseId),PurchaseReturnLocalId=item.LocalId,ProductId=productId,WarehouseId=item.WarehouseId};
            effect.Delta=newDelta;effect.BaseQuantity=baseQty;effect.BaseWasCompleted=baseWas;effect.IsServerBackedBaseline=true;effect.PreviousDelta=old;effect.IsAcknowledged=false;effect.UpdatedAtUtc=DateTime.UtcNow; connection.InsertOrReplace(effect);
        }
    }
    /// <summary>
    /// The effect's Delta moves to -BaseTotalCost if the baseline payment status is Pending, and to
    /// 0 otherwise. Example: there is no effect, TotalCost is 200 and the status is Pending, so the
    /// supplier's pending balance changes by -200.
    /// </summary>
    private static void ApplySupplierEffectForDelete(SQLite.SQLiteConnection connection, LocalPurchaseReturn item)
    {
        var effect=connection.Table<LocalPurchaseReturnSupplierEffect>().FirstOrDefault(x=>x.PurchaseReturnLocalId==item.LocalId);
        if(effect?.IsAcknowledged==true) throw new InvalidOperationException("Purchase Return Supplier balance is awaiting server refresh.");
        var old=effect?.Delta??0m; var baseTotal=effect?.BaseTotalCost??item.TotalCost; var basePay=effect?.BasePaymentStatus??item.PaymentStatus;
        var newDelta=-(string.Equals(basePay,"Pending",StringComparison.OrdinalIgnoreCase)?baseTotal:0m);
        AddSupplierPendingDelta(connection,item.SupplierId,newDelta-old);
        effect ??= new LocalPurchaseReturnSupplierEffect{PurchaseReturnLocalId=item.LocalId};
        // PreviousDelta keeps the value being replaced, and IsAcknowledged is reset until the
        // server confirms.
        effect.SupplierId=item.SupplierId;effect.Delta=newDelta;effect.BaseTotalCost=baseTotal;effect.BasePaymentStatus=basePay;effect.IsServerBackedBaseline=true;effect.PreviousDelta=old;effect.IsAcknowledged=false;effect.UpdatedAtUtc=DateTime.UtcNow; connection.InsertOrReplace(effect);
    }
    private static void RemoveStockEffects(SQLite.SQLiteConnection connection, string localId)
    { foreach(var effect in connection.Table<LocalPurchaseReturnStockEffect>().Where(x=>x.PurchaseReturnLocalId==localId).ToList()){AddStockPendingDelta(connection,effect.ProductId,effect.WarehouseId,-effect.Delta);connection.Delete(effect);} }
    private static void RemoveSupplierEffect(SQLite.SQLiteConnection connection, string localId)
    {var effect=connection.Table<LocalPurchaseReturnSupplierEffect>().FirstOrDefault(x=>x.PurchaseReturnLocalId==localId);if(effect is null)return;AddSupplierPendingDelta(connection,effect.SupplierId,-effect.Delta);connection.Delete(effect);}
    internal static void AddStockPendingDelta(SQLite.SQLiteConnection connection,int productId,int warehouseId,decimal delta)
    {if(delta==0)return;var key=LocalStockBalance.BuildKey(productId,"Warehouse",warehouseId);var b=connection.Find<LocalStockBalance>(key);if(b is null){b=new LocalStockBalance{BalanceKey=key,ProductId=productId,LocationType="Warehouse",LocationId=warehouseId,ServerQuantity=0,PendingDelta=delta,LastSyncedAtUtc=DateTime.UtcNow};connection.Insert(b);}else{b.PendingDelta+=delta;connection.Update(b);}}
    internal static void AddSupplierPendingDelta(SQLite.SQLiteConnection connection,int supplierId,decimal delta)
    {if(delta==0)return;var b=connection.Find<LocalSupplierBalance>(supplierId);if(b is null){b=new LocalSupplierBalance{SupplierId=supplierId,ServerBalance=0,PendingDelta=delta,LastSyncedAtUtc=DateTime.UtcNow};connection.Insert(b);}else{b.PendingDelta+=delta;connection.Update(b);}}
}
