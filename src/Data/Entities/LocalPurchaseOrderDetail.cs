/*
 * Stores one purchase order line in "PurchaseOrderDetails", tied to its header by the indexed
 * PurchaseLocalId string and to a product by the indexed ProductId; Quantity is a decimal, so
 * fractional amounts fit.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseOrderDetails")]
public sealed class LocalPurchaseOrderDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string PurchaseLocalId { get; set; } = string.Empty;

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public int ProductId { get; set; }

    public string? SerialNo { get; set; }

    public decimal NetUnitCost { get; set; }

    public decimal Quantity { get; set; }

    public decimal Discount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }
}
