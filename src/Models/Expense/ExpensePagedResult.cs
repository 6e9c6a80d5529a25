namespace Mirelin.Maui.Models.Expense;

/// <summary>
/// One page of expenses; TotalCount ignores the search, FilteredCount follows it.
/// </summary>
public sealed class ExpensePagedResult
{
    public List<ExpenseListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
