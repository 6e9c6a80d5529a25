namespace Mirelin.Maui.Models.Sale;

/// <summary>
/// Customer option on the sale form; Balance is the server balance plus pending local changes, and
/// both balances are 0 for the walk-in customer (id 1).
/// </summary>
public sealed class SaleFormCustomerItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Email { get; set; }
    public decimal Balance { get; set; }
    public decimal BonusBalance { get; set; }
}

/// <summary>
/// Product option on the sale form, with the stock available in the selected store and the
/// category's price lock and bonus percent.
/// </summary>
public sealed class SaleFormProductItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public decimal ProductPrice { get; set; }
    public decimal ProductCost { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal TaxValue { get; set; }
    public bool PriceLocked { get; set; }
    public decimal BonusPercent { get; set; }
    public decimal AvailableQuantity { get; set; }
    /// <summary>
    /// Only products the server knows (a positive id) can be put on a sale.
    /// </summary>
    public bool CanUseInSale => ProductId is > 0;
}

public sealed class SaleFormBankAccountItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountHolderName { get; set; } = string.Empty;
    public int CurrencyId { get; set; }
}
