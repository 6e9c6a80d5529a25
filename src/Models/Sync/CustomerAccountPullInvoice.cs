namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Paid amount, balance and payment status of one of the customer's sales. SaleId is the server
/// sale id.
/// </summary>
public sealed class CustomerAccountPullInvoice
{
    public int SaleId { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
}
