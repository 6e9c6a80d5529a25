using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Models.SaleReturn;

/// <summary>
/// Everything the sale return printout shows: the return row, resolved customer and store names,
/// the company settings and one line per return detail.
/// </summary>
public sealed class SaleReturnPrintViewModel
{
    public LocalSaleReturn SaleReturn { get; set; } = new();
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public string StoreCity { get; set; } = string.Empty;
    public LocalDefaultSetting? DefaultSetting { get; set; }
    public List<SaleReturnPrintLineItem> Details { get; set; } = new();
}

public sealed class SaleReturnPrintLineItem
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal SaleQty { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
