/*
 * Records one stock adjustment per purchase, product and warehouse in "PurchaseStockEffects", with
 * the delta, the base quantity and flags describing that baseline and whether the effect was
 * acknowledged.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseStockEffects")]
public sealed class LocalPurchaseStockEffect
{
    [PrimaryKey]
    public string EffectKey { get; set; } = string.Empty;

    [Indexed]
    public string PurchaseLocalId { get; set; } = string.Empty;

    [Indexed]
    public int ProductId { get; set; }

    [Indexed]
    public int WarehouseId { get; set; }

    public decimal Delta { get; set; }

    public decimal BaseQuantity { get; set; }

    public bool BaseWasReceived { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// E.g. ("abc", 5, 2) gives "PUR:abc:W:2:P:5"; the "PUR:" prefix differs from the "PUR-RETURN:"
    /// form used for return effects.
    /// </summary>
    public static string BuildKey(string purchaseLocalId, int productId, int warehouseId)
    {
        return $"PUR:{purchaseLocalId}:W:{warehouseId}:P:{productId}";
    }
}
