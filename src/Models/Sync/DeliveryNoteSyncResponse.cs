/*
 * One page of delivery note sync data, extending IncrementalSyncPage with changed notes, line
 * snapshots grouped by note, and the ids of deleted notes.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class DeliveryNoteSyncResponse : IncrementalSyncPage
{
    public List<DeliveryNoteSyncItemDto> DeliveryNotes { get; set; } = new();
    /// <summary>
    /// Each snapshot holds all the detail lines under one DeliveryNoteId, so lines are matched to
    /// notes by that id and not by list position.
    /// </summary>
    public List<DeliveryNoteDetailSnapshotDto> DetailSnapshots { get; set; } = new();
    /// <summary>
    /// Deleted notes arrive only as ids, with no other data.
    /// </summary>
    public List<int> DeletedDeliveryNoteIds { get; set; } = new();
}

public sealed class DeliveryNoteSyncItemDto
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public decimal DeliveryCharge { get; set; }
    public decimal AdditionalCharges { get; set; }
    public decimal HandlingCost { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public string DeliveryStatus { get; set; } = string.Empty;
    public string? PaymentMethod { get; set; }
    public string? RiderName { get; set; }
    public string? RiderLicenseNumber { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? LastUpdatedDate { get; set; }
    public string? CreatedbyUserId { get; set; }
    public string? CreatedbyName { get; set; }
    /// <summary>
    /// A per-note change marker sent by the server; the push replies carry a value of the same
    /// name.
    /// </summary>
    public long ChangedTicks { get; set; }
}

public sealed class DeliveryNoteDetailSnapshotDto
{
    public int DeliveryNoteId { get; set; }
    public List<DeliveryNoteDetailSyncDto> Details { get; set; } = new();
}
