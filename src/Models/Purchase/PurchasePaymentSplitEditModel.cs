/*
 * One payment split as edited on a purchase: method name, amount, optional bank account, reference
 * and note.
 */
using Mirelin.Maui.Services;

namespace Mirelin.Maui.Models.Purchase;

public sealed class PurchasePaymentSplitEditModel
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Recomputed from PaymentMethodName by PaymentMethodRules.IsBankMethod on every read and never
    /// stored, so changing the name changes this flag.
    /// </summary>
    public bool IsBankTransfer => PaymentMethodRules.IsBankMethod(PaymentMethodName);
}
