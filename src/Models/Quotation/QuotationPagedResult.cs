namespace Mirelin.Maui.Models.Quotation;

/// <summary>
/// One page of quotations; TotalCount ignores the search, FilteredCount follows it.
/// </summary>
public sealed class QuotationPagedResult
{
    public List<QuotationListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
