namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One line of a purchase return as the server reports it; Id is unique across all return lines.
/// </summary>
public sealed class PurchaseReturnSyncDetailItem
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
