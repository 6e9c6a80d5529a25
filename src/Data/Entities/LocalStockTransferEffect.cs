using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Stock change from one transfer at one location, kept so an edit or delete can reverse it.
/// </summary>
[Table("StockTransferEffects")]
public sealed class LocalStockTransferEffect
{
    [PrimaryKey]
    public string EffectKey { get; set; } = string.Empty;

    [Indexed]
    public string TransferLocalId { get; set; } = string.Empty;

    public string BalanceKey { get; set; } = string.Empty;

    public int ProductId { get; set; }

    public string LocationType { get; set; } = string.Empty;

    public int LocationId { get; set; }

    public decimal Delta { get; set; }
}
