/*
 * Maps one returned line to the SaleReturnDetails SQLite table. The row keeps the quantity sold
 * beside the quantity returned, along with price, discount, tax and subtotal.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Sale return line linked to its return by the parent's LocalId.
/// </summary>
[Table("SaleReturnDetails")]
public sealed class LocalSaleReturnDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string SaleReturnLocalId { get; set; } = string.Empty;

    [Indexed]
    public int? ServerId { get; set; }

    public int ProductId { get; set; }

    public string? SerialNo { get; set; }

    public decimal NetUnitPrice { get; set; }

    public decimal SaleQty { get; set; }

    public decimal Quantity { get; set; }

    public decimal Discount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }
}
