/*
 * Stores one purchase return line in "PurchaseReturnDetails", linked to its header by
 * PurchaseReturnLocalId and to a product by ProductId, both indexed; Quantity here is an int, so
 * whole units only.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseReturnDetails")]
public sealed class LocalPurchaseReturnDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string PurchaseReturnLocalId { get; set; } = string.Empty;

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public int ProductId { get; set; }

    public string? SerialNo { get; set; }

    public decimal NetUnitCost { get; set; }

    public int Quantity { get; set; }

    public decimal Discount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }
}
