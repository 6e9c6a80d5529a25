namespace Mirelin.Maui.Models.Unit;

/// <summary>
/// One row of the unit list. Count is the number of products using the unit.
/// </summary>
public sealed class UnitListItem
{
    public int ServerId { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public int Count { get; set; }
    public string? AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }
}

/// <summary>
/// Paging data for one page of units; TotalCount and FilteredCount are kept apart so a list can
/// show how many rows the filter hid.
/// </summary>
public sealed class UnitPagedResult
{
    public List<UnitListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
