using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// A server id seen during one full snapshot run of a module, so rows the snapshot did not mention can be found afterwards.
/// </summary>
[Table("SyncSnapshotSeenIds")]
public sealed class SyncSnapshotSeenId
{
    /// <summary>
    /// "{module}:{runId}:{serverId}".
    /// </summary>
    [PrimaryKey]
    public string Key { get; set; } = string.Empty;

    [Indexed]
    public string Module { get; set; } = string.Empty;

    [Indexed]
    public string RunId { get; set; } = string.Empty;

    public int ServerId { get; set; }
}
