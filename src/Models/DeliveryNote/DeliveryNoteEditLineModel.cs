namespace Mirelin.Maui.Models.DeliveryNote;

/// <summary>
/// One editable line of a delivery note. A new line gets its own LocalId, so the form can key its
/// rows by it before the line is saved.
/// </summary>
public sealed class DeliveryNoteEditLineModel
{
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
    public int? ServerId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
