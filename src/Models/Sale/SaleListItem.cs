namespace Mirelin.Maui.Models.Sale;

/// <summary>
/// One row of the sales list. ServerId is null for a sale not yet uploaded.
/// </summary>
public sealed class SaleListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime SaleDate { get; set; }
    public string SalespersonName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public decimal TotalCost { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public bool IsReturn { get; set; }
}

/// <summary>
/// One page of sales; TotalCount ignores the search, FilteredCount does not.
/// </summary>
public sealed class SalePagedResult
{
    public List<SaleListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
