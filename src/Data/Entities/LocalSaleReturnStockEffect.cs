using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Stock change from one sale return for one product in one store, kept until acknowledged.
/// </summary>
[Table("SaleReturnStockEffects")]
public sealed class LocalSaleReturnStockEffect
{
    [PrimaryKey]
    public string EffectKey { get; set; } = string.Empty;

    [Indexed]
    public string SaleReturnLocalId { get; set; } = string.Empty;

    [Indexed]
    public int ProductId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public decimal Delta { get; set; }

    public decimal BaseQuantity { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Example: ("r1", 5, 2) gives "SALE-RETURN:r1:S:2:P:5".
    /// </summary>
    public static string BuildKey(string saleReturnLocalId, int productId, int storeId)
    {
        return $"SALE-RETURN:{saleReturnLocalId}:S:{storeId}:P:{productId}";
    }
}
