namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One server line of a delivery note detail snapshot.
/// </summary>
public sealed class DeliveryNoteDetailSyncDto
{
    public int Id { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
