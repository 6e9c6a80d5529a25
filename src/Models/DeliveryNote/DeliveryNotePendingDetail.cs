namespace Mirelin.Maui.Models.DeliveryNote;

/// <summary>
/// One line of a queued delivery note; its fields mirror DeliveryNoteEditLineModel.
/// </summary>
public sealed class DeliveryNotePendingDetail
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
