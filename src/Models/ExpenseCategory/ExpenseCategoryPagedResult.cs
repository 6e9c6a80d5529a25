namespace Mirelin.Maui.Models.ExpenseCategory;

/// <summary>
/// One page of expense categories; TotalCount ignores the search, FilteredCount follows it.
/// </summary>
public sealed class ExpenseCategoryPagedResult
{
    public List<ExpenseCategoryListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
