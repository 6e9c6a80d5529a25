namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// A product offered in the purchase form's picker; ProductId is the product's server id.
/// </summary>
public sealed class PurchaseProductOption
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal ProductCost { get; set; }

    /// <summary>
    /// Name and code as the picker shows them, e.g. "Rice 5kg - P001"; the name alone when there is
    /// no code.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Code) ? Name : $"{Name} - {Code}";
}
