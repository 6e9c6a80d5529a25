/*
 * The primary key on CategoryId allows at most one rule row per category in "CategorySaleRules".
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("CategorySaleRules")]
public sealed class LocalCategorySaleRule
{
    [PrimaryKey]
    public int CategoryId { get; set; }

    public bool PriceLocked { get; set; }

    public decimal? BonusPercent { get; set; }

    public DateTime LastSyncedAtUtc { get; set; }
}
