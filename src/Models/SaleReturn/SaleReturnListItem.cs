namespace Mirelin.Maui.Models.SaleReturn;

/// <summary>
/// One row of the sale returns list. ServerId is null for a return not yet uploaded.
/// </summary>
public sealed class SaleReturnListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public string SaleLocalId { get; set; } = string.Empty;
    public int? SaleId { get; set; }
    public DateTime ReturnDate { get; set; }
    public string ReturnPersonName { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal TotalRefund { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal RefundBalance { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
}

/// <summary>
/// One page of sale returns; TotalCount ignores the search, FilteredCount does not.
/// </summary>
public sealed class SaleReturnPagedResult
{
    public List<SaleReturnListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}
