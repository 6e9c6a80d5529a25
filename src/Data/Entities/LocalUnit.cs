using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Unit cache keyed by server id; negative ids are units created here and not yet synced.
/// </summary>
[Table("Units")]
public sealed class LocalUnit
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string UnitName { get; set; } = string.Empty;

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
