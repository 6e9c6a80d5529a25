namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// Paging data for one page of purchases; TotalCount and FilteredCount are kept apart so a list can
/// show how many rows the filter hid.
/// </summary>
public sealed class PurchasePagedResult
{
    public List<PurchaseListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
