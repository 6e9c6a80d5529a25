/*
 * Two plain data classes for a sale's detail and print pages: SaleDetailItem holds the header and
 * owns a list of SaleDetailLineItem rows. Neither has logic, so each value is what the loader
 * fills in.
 */
namespace Mirelin.Maui.Models.Sale;

/// <summary>
/// One sale as shown on the detail and print pages, with customer, store and product names
/// resolved from the local tables.
/// </summary>
public sealed class SaleDetailItem
{
    public string LocalId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike LocalId, so a row can exist with no server id.
    /// </summary>
    public int? ServerId { get; set; }
    public DateTime SaleDate { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public string SalespersonName { get; set; } = string.Empty;
    public string? RefpersonName { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Lets a page mark the row as a return instead of a normal sale.
    /// </summary>
    public bool IsReturn { get; set; }
    public DateTime AddedDateTime { get; set; }
    /// <summary>
    /// Starts empty, so a sale without lines still yields a list rather than null.
    /// </summary>
    public List<SaleDetailLineItem> Details { get; set; } = new();
}

/// <summary>
/// One sale line; next to PurchaseDetailLineItem it prices by NetUnitPrice and adds the nullable
/// PurchasePrice and bonus fields.
/// </summary>
public sealed class SaleDetailLineItem
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal NetUnitPrice { get; set; }
    /// <summary>
    /// Decimal, unlike the int quantity of quotation and return lines, so fractional amounts fit.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// Both bonus values are nullable, so a line with no bonus can be told apart from one whose
    /// bonus is 0.
    /// </summary>
    public decimal? BonusUnitPrice { get; set; }
    public decimal? BonusSubtotal { get; set; }
}
