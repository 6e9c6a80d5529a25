/*
 * Stores a brand in the "Brands" table keyed by its server id, with an indexed IsDeletedLocally
 * flag so rows can be filtered on it without being removed.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Brands")]
public sealed class LocalBrand
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string BrandName { get; set; } = string.Empty;

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
