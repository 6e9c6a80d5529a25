namespace Mirelin.Maui.Models.DeliveryNote;

/// <summary>
/// One page of delivery notes; TotalCount ignores the search, FilteredCount follows it.
/// </summary>
public sealed class DeliveryNotePagedResult
{
    public List<DeliveryNoteListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
