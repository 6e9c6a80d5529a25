using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// One local change waiting to be sent to the server; Status moves from Pending to Synced, or to NeedsReview when the server refuses it.
/// </summary>
[Table("SyncQueueItems")]
public sealed class SyncQueueItem
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Indexed]
    public string OperationId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string Module { get; set; } = string.Empty;

    public string OperationType { get; set; } = string.Empty;

    public string? LocalEntityId { get; set; }

    public string PayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Pending, NeedsReview, Failed, WaitingDependency, Completed or Synced.
    /// </summary>
    [Indexed]
    public string Status { get; set; } = "Pending";

    public int AttemptCount { get; set; }

    public string? LastError { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public DateTime? LastAttemptAtUtc { get; set; }

    public DateTime? SentAtUtc { get; set; }

    public string? ResolutionType { get; set; }

    public string? DecisionPayloadJson { get; set; }
}
