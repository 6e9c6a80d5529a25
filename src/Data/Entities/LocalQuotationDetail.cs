/*
 * Stores one quotation line in "QuotationDetails", linked to its header by the indexed
 * QuotationLocalId string; it keeps the product name as text rather than a product id.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("QuotationDetails")]
public sealed class LocalQuotationDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string QuotationLocalId { get; set; } = string.Empty;

    public int? ServerId { get; set; }

    public string ProductName { get; set; } = string.Empty;

    public string? SerialNo { get; set; }

    public decimal NetUnitPrice { get; set; }

    public int Quantity { get; set; }

    public decimal LineDiscount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }
}
