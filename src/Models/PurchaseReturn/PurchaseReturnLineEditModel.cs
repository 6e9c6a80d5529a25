namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One product line of the purchase return form. LocalId is null for a line added in the form;
/// AvailableStock is the warehouse stock the line may still return.
/// </summary>
public sealed class PurchaseReturnLineEditModel
{
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitCost { get; set; }
    public int Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
    public decimal AvailableStock { get; set; }
}
