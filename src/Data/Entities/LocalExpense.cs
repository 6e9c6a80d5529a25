/*
 * Records an expense in "Expenses" under a client-generated Guid key, with indexes on title,
 * expense category, store and the soft-delete flag for filtered lists.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Expenses")]
public sealed class LocalExpense
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public string ExpenseTitle { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public DateTime ExpenseDate { get; set; }

    [Indexed]
    public int ExpCategoryId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public string PaymentMethod { get; set; } = "Cash";

    public int? BankId { get; set; }

    /// <summary>
    /// Holds payment splits as JSON text; a new expense starts with "[]", an empty JSON array, so
    /// parsing yields no splits rather than meeting null.
    /// </summary>
    public string PaymentSplitsJson { get; set; } = "[]";

    public string? Description { get; set; }

    public string? ReferenceNumber { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
