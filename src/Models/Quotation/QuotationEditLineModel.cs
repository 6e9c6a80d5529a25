namespace Mirelin.Maui.Models.Quotation;

/// <summary>
/// One editable line of a quotation. Lines carry a product name, not a product id; Tax is a
/// percentage and Subtotal is filled by QuotationCalculationHelper.
/// </summary>
public sealed class QuotationEditLineModel
{
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
