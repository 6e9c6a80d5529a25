/*
 * One part of a split customer account payment: amount, optional bank account, method name and
 * optional reference and note.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CustomerAccountPushSplit
{
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string PaymentMethodName { get; set; } = string.Empty;
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }
}
