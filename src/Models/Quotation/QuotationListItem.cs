namespace Mirelin.Maui.Models.Quotation;

/// <summary>
/// One row of the quotation list, with customer and store names already resolved.
/// </summary>
public sealed class QuotationListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime QuotationDate { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public string QuotationStatus { get; set; } = string.Empty;
    public string CreatedByName { get; set; } = string.Empty;
}
