namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One line of a pulled stock transfer. Quantity is an int, the same as a local transfer line.
/// </summary>
public sealed class StockTransferSyncLine
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Subtotal { get; set; }
}
