/*
 * The server's answer to a customer account pull: when it was pulled, balance and open-invoice
 * totals, the customer, the invoices and the transactions.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CustomerAccountPullResponse
{
    /// <summary>
    /// Named as UTC; the DateTime's Kind depends on how the response is deserialized.
    /// </summary>
    public DateTime PulledAtUtc { get; set; }
    public decimal Balance { get; set; }
    public int OpenCount { get; set; }
    public decimal OpenTotal { get; set; }
    /// <summary>
    /// Starts as a new instance and both lists start empty, so a response missing these members
    /// does not leave them null.
    /// </summary>
    public CustomerAccountPullCustomer Customer { get; set; } = new();
    public List<CustomerAccountPullInvoice> Invoices { get; set; } = new();
    public List<CustomerAccountPullTransaction> Transactions { get; set; } = new();
}

public sealed class CustomerAccountPullTransaction
{
    public int ServerId { get; set; }
    public string TransactionType { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }
    /// <summary>
    /// BankId and BankName are nullable, so a transaction without a bank carries nulls here.
    /// </summary>
    public int? BankId { get; set; }
    public string? BankName { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? AddedByName { get; set; }
    public string? Remarks { get; set; }
}
