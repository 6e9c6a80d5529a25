/*
 * Maps one stock transfer header to the StockTransfers SQLite table, keyed by a local GUID so it
 * can be saved before any server id exists. Its lines are LocalStockTransferDetail rows whose key
 * starts with this LocalId.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Stock transfer between warehouses and stores, linked to the server by ServerId once synced.
/// </summary>
[Table("StockTransfers")]
public sealed class LocalStockTransfer
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    public string TransferType { get; set; } = string.Empty;

    /// <summary>
    /// Source and destination each have a nullable warehouse id and a nullable store id, so either
    /// kind of location fits in the same row.
    /// </summary>
    public int? FromWarehouseId { get; set; }

    public int? FromStoreId { get; set; }

    public int? ToWarehouseId { get; set; }

    public int? ToStoreId { get; set; }

    public DateTime TransferDate { get; set; }

    public string Status { get; set; } = string.Empty;

    public string? Note { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    /// <summary>
    /// Indexed so listings can skip rows flagged as deleted.
    /// </summary>
    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
