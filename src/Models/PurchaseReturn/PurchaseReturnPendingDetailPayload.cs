namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One line of a queued purchase return; LocalId is the detail row's key on this device, ServerId
/// is null until the server has the line.
/// </summary>
public sealed class PurchaseReturnPendingDetailPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
