/*
 * Holds the same line values as QuotationEditLineModel, without its LocalId and ServerId, so a
 * printed line carries no link back to its stored row.
 */
namespace Mirelin.Maui.Models.Quotation;

/// <summary>
/// One printed line of a quotation.
/// </summary>
public sealed class QuotationPrintDetailModel
{
    public string ProductName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
