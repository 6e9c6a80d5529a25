using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Stock transfer line, one per product, keyed by transfer and product.
/// </summary>
[Table("StockTransferDetails")]
public sealed class LocalStockTransferDetail
{
    /// <summary>
    /// TransferLocalId + ":" + ProductId.
    /// </summary>
    [PrimaryKey]
    public string DetailKey { get; set; } = string.Empty;

    [Indexed]
    public string TransferLocalId { get; set; } = string.Empty;

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitCost { get; set; }

    public decimal Subtotal { get; set; }
}
