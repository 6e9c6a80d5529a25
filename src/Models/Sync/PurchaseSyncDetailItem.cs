namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One line of a purchase as the server reports it; Id is unique across all purchase lines.
/// </summary>
public sealed class PurchaseSyncDetailItem
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
