namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// Paging data for one page of purchase returns; TotalCount and FilteredCount are kept apart so a
/// list can show how many rows the filter hid.
/// </summary>
public sealed class PurchaseReturnPagedResult
{
    public List<PurchaseReturnListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
