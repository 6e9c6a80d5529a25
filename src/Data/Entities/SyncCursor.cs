using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Last change-feed position saved for one pull, so the next sync asks only for newer changes.
/// </summary>
[Table("SyncCursors")]
public sealed class SyncCursor
{
    [PrimaryKey]
    public string EntityName { get; set; } = string.Empty;

    public string CursorValue { get; set; } = string.Empty;

    public DateTime UpdatedAtUtc { get; set; }
}
