namespace Mirelin.Maui.Models.StockTransfer;

/// <summary>
/// A synced product offered for a transfer line, with its available stock at the origin.
/// </summary>
public sealed class StockTransferProductOption
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal UnitCost { get; set; }
    public decimal AvailableStock { get; set; }
}
