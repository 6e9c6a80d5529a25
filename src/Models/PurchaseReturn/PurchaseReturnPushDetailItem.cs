namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One line of a pushed purchase return; LocalDetailId is the line's key on this device.
/// </summary>
public sealed class PurchaseReturnPushDetailItem
{
    public string LocalDetailId { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
