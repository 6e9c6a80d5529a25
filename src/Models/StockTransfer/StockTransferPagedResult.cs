/*
 * One page of stock transfer list rows, with the page number, page size, row counts and page
 * total.
 */
namespace Mirelin.Maui.Models.StockTransfer;

public sealed class StockTransferPagedResult
{
    public List<StockTransferListRow> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
