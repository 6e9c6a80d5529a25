namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of an incremental quotation pull. Details come as full snapshots for each quotation,
/// and deletions come as ids only.
/// </summary>
public sealed class QuotationSyncResponse : IncrementalSyncPage
{
    public List<QuotationSyncItemDto> Quotations { get; set; } = new();
    public List<QuotationDetailSnapshotDto> DetailSnapshots { get; set; } = new();
    public List<int> DeletedQuotationIds { get; set; } = new();
}
