/*
 * Holds a product category in the "Categories" table keyed by server id, with three nullable
 * pricing figures where null stays distinct from 0, a PriceLocked flag and an indexed
 * IsDeletedLocally flag.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Categories")]
public sealed class LocalCategory
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string CategoryName { get; set; } = string.Empty;

    public decimal? BonusPercent { get; set; }

    public decimal? ProfitPercent { get; set; }

    public decimal? FixedMargin { get; set; }

    public bool PriceLocked { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
