namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// One product line of the purchase form. A new line gets its own LocalId at once, so the form can
/// find and remove it before it is saved; saved lines keep the LocalId of their detail row.
/// </summary>
public sealed class PurchaseLineEditModel
{
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");
    public int? ServerId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}
