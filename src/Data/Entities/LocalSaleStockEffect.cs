using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Stock change from one sale for one product in one store, kept until acknowledged.
/// </summary>
[Table("SaleStockEffects")]
public sealed class LocalSaleStockEffect
{
    [PrimaryKey]
    public string EffectKey { get; set; } = string.Empty;

    [Indexed]
    public string SaleLocalId { get; set; } = string.Empty;

    [Indexed]
    public int ProductId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public decimal Delta { get; set; }

    public decimal BaseQuantity { get; set; }

    public bool BaseWasCompleted { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Example: ("s1", 5, 2) gives "SALE:s1:S:2:P:5".
    /// </summary>
    public static string BuildKey(string saleLocalId, int productId, int storeId)
    {
        return $"SALE:{saleLocalId}:S:{storeId}:P:{productId}";
    }
}
