namespace Mirelin.Maui.Models.Supplier;

/// <summary>
/// Paging data for one page of suppliers; TotalCount and FilteredCount are kept apart so a list can
/// show how many rows the filter hid.
/// </summary>
public sealed class SupplierPagedResult
{
    public List<SupplierListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
