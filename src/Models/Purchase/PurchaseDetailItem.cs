/*
 * Read-only view model for one purchase: the header with supplier, warehouse and user names
 * already as text, plus its lines as PurchaseDetailLineItem rows. It has no logic, so each value
 * is whatever the loader fills in.
 */
namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// A purchase with its names resolved and its lines, for the detail, print and receipt pages.
/// </summary>
public sealed class PurchaseDetailItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime OrderDate { get; set; }
    /// <summary>
    /// Text fields default to an empty string and only Note is nullable, so pages can show them
    /// without null checks.
    /// </summary>
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierPhone { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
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
    public string AddedByName { get; set; } = string.Empty;
    public DateTime AddedDateTime { get; set; }
    /// <summary>
    /// Starts as an empty list, so a purchase with no lines still gives pages a list to loop over.
    /// </summary>
    public List<PurchaseDetailLineItem> Details { get; set; } = new();
}
