namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// A product offered in the purchase return form's search, with the stock the chosen warehouse
/// still holds; ProductId is the product's server id.
/// </summary>
public sealed class PurchaseReturnProductOption
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal ProductCost { get; set; }
    public decimal AvailableStock { get; set; }
}
