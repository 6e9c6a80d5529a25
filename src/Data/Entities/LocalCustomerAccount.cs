/*
 * Records one customer account transaction in "CustomerAccountTransactions", indexed by CustomerId
 * so one customer's rows can be fetched without a full scan, with IsPendingSync and
 * IsPendingDelete flags on each row.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("CustomerAccountTransactions")]
public sealed class LocalCustomerAccount
{
    /// <summary>
    /// Id is an int primary key without AutoIncrement, so each row needs a distinct Id before
    /// insert; two rows left at the default 0 would collide.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; }

    [Indexed]
    public int CustomerId { get; set; }

    /// <summary>
    /// BankId is nullable, so null marks a transaction with no linked bank.
    /// </summary>
    public int? BankId { get; set; }

    public string? BankName { get; set; }

    public string TransactionType { get; set; } = string.Empty;

    public string PaymentType { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public DateTime TransactionDate { get; set; }

    public string? Remarks { get; set; }

    public string? ReferenceNo { get; set; }

    public string? AddedByName { get; set; }

    public bool IsPendingSync { get; set; }

    public bool IsPendingDelete { get; set; }
}
