/*
 * Server-side shape of a stock transfer header, plus a snapshot that pairs a transfer id with its
 * lines.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class StockTransferSyncHeader
{
    public int Id { get; set; }
    /// <summary>
    /// Each end has separate nullable warehouse and store ids. Nothing here requires exactly one of
    /// them to be set.
    /// </summary>
    public int? FromWarehouseId { get; set; }
    public int? FromStoreId { get; set; }
    public int? ToWarehouseId { get; set; }
    public int? ToStoreId { get; set; }
    public DateTime TransferDate { get; set; }
    public string TransferType { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    /// <summary>
    /// Held as a long tick count and not as a DateTime.
    /// </summary>
    public long ChangedTicks { get; set; }
}

public sealed class StockTransferDetailSnapshot
{
    /// <summary>
    /// Carries only the transfer id and its lines, without the header fields.
    /// </summary>
    public int StockTransferId { get; set; }
    public List<StockTransferSyncLine> Details { get; set; } = new();
}
