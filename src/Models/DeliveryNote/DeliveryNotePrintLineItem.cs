namespace Mirelin.Maui.Models.DeliveryNote;

/// <summary>
/// One printed line of a delivery note.
/// </summary>
public sealed class DeliveryNotePrintLineItem
{
    public string ItemName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
