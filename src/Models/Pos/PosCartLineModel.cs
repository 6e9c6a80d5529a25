/*
 * Point-of-sale checkout shapes. A checkout holds the customer, the store, order-level tax and
 * discount, its cart lines and its payment splits. Each split records a payment method by id and
 * name, an amount and optional bank details. PosPendingPaymentPayload repeats the same six split
 * fields as its own type.
 */
namespace Mirelin.Maui.Models.Pos;

public sealed class PosCheckoutModel
{
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    /// <summary>
    /// Order-level tax and discount sit beside each line's own Tax and Discount, and nothing in
    /// these classes combines the two levels.
    /// </summary>
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public List<PosCartLineModel> Lines { get; set; } = new();
    public List<PosPaymentSplitModel> PaymentSplits { get; set; } = new();
}

/// <summary>
/// One cart line at the point of sale. AvailableQuantity is the store stock seen when the line was
/// added and caps its quantity.
/// </summary>
public sealed class PosCartLineModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public string? SerialNumber { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// Subtotal is a stored value, not computed here from Quantity, Price, Discount and Tax, so
    /// code that changes those must set it as well.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal AvailableQuantity { get; set; }
    public bool PriceLocked { get; set; }
    public decimal BonusPercent { get; set; }
}

public sealed class PosPaymentSplitModel
{
    public int PaymentMethodId { get; set; }
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// BankAccountId and BankReferenceNo are nullable and stay null for a split that has no bank
    /// details.
    /// </summary>
    public int? BankAccountId { get; set; }
    public string? BankReferenceNo { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Has the same six fields as PosPaymentSplitModel, kept as a separate type.
/// </summary>
public sealed class PosPendingPaymentPayload
{
    public int PaymentMethodId { get; set; }
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? BankReferenceNo { get; set; }
    public string? Note { get; set; }
}
