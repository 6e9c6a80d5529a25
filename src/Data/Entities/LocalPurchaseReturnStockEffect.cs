/*
 * Records one stock adjustment per purchase return, product and warehouse in
 * "PurchaseReturnStockEffects", with the delta, the baseline quantity it was set against, and
 * flags on that baseline and on acknowledgement.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseReturnStockEffects")]
public sealed class LocalPurchaseReturnStockEffect
{
    [PrimaryKey]
    public string EffectKey { get; set; } = string.Empty;

    [Indexed]
    public string PurchaseReturnLocalId { get; set; } = string.Empty;

    [Indexed]
    public int ProductId { get; set; }

    [Indexed]
    public int WarehouseId { get; set; }

    public decimal Delta { get; set; }

    public decimal BaseQuantity { get; set; }

    public bool BaseWasCompleted { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Builds the primary key so a given return, warehouse and product map to one row; e.g. ("abc",
    /// 5, 2) gives "PUR-RETURN:abc:W:2:P:5", warehouse before product.
    /// </summary>
    public static string BuildKey(string localId, int productId, int warehouseId)
    {
        return $"PUR-RETURN:{localId}:W:{warehouseId}:P:{productId}";
    }
}
