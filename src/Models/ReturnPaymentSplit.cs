namespace Mirelin.Maui.Models;

/// <summary>
/// One payment method's share of a return refund (sale or purchase return); stored as JSON on the
/// return row and sent with the queued payload.
/// </summary>
public sealed class ReturnPaymentSplit
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }
}
