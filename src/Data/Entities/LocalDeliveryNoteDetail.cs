/*
 * Stores one line of a delivery note in "DeliveryNoteDetails", linked to its parent by the indexed
 * DeliveryNoteLocalId, a string key matching the parent's LocalId rather than its server id.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("DeliveryNoteDetails")]
public sealed class LocalDeliveryNoteDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string DeliveryNoteLocalId { get; set; } = string.Empty;

    public int? ServerId { get; set; }

    public string ItemName { get; set; } = string.Empty;

    public string? SerialNo { get; set; }

    public decimal UnitPrice { get; set; }

    public int Quantity { get; set; }

    public decimal Discount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }
}
