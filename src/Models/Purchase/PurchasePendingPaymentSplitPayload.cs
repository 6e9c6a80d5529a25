/*
 * Split as stored in a pending purchase: the same five fields as the edit-model split, without the
 * derived bank-transfer flag.
 */
namespace Mirelin.Maui.Models.Purchase;

public sealed class PurchasePendingPaymentSplitPayload
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }
}
