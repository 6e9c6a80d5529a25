using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// One stock row per product and location, splitting the server quantity from unsent local changes.
/// </summary>
[Table("StockBalances")]
public sealed class LocalStockBalance
{
    [PrimaryKey]
    public string BalanceKey { get; set; } = string.Empty;

    [Indexed]
    public int ProductId { get; set; }

    /// <summary>
    /// "Store" or "Warehouse".
    /// </summary>
    [Indexed]
    public string LocationType { get; set; } = string.Empty;

    [Indexed]
    public int LocationId { get; set; }

    public decimal ServerQuantity { get; set; }

    public decimal PendingDelta { get; set; }

    public DateTime LastSyncedAtUtc { get; set; }

    [Ignore]
    public decimal AvailableQuantity => ServerQuantity + PendingDelta;

    /// <summary>
    /// Example: (5, "Store", 2) gives "Store:2:5".
    /// </summary>
    public static string BuildKey(int productId, string locationType, int locationId)
    {
        return $"{locationType}:{locationId}:{productId}";
    }
}
