using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Supplier account transaction keyed by an int Id, with pending flags recording changes still to send.
/// </summary>
[Table("SupplierAccountTransactions")]
public sealed class LocalSupplierAccount
{
    [PrimaryKey]
    public int Id { get; set; }

    [Indexed]
    public int SupplierId { get; set; }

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
