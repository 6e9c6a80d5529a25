namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Exact qty per (product, location) for a stock-balance pull response.
/// </summary>
public sealed class StockBalanceSyncItem
{
    public int ProductId { get; set; }
    public int LocationId { get; set; }
    /// <summary>
    /// Defaults to empty rather than null, so comparisons never need a null check.
    /// </summary>
    public string LocationType { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
}
