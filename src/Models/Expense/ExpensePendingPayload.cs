/*
 * Snapshot of an expense held while pending. It pairs its local id with an optional server id and
 * the server version the edit was based on, and carries the same fields as the edit form.
 */
namespace Mirelin.Maui.Models.Expense;

public sealed class ExpensePendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string ExpenseTitle { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; }
    public int ExpCategoryId { get; set; }
    public int StoreId { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public List<ExpensePendingPaymentSplit> PaymentSplits { get; set; } = new();
    /// <summary>
    /// Set when the expense is flagged as deleted locally, while its other fields stay in the
    /// payload.
    /// </summary>
    public bool IsDeletedLocally { get; set; }
}

/// <summary>
/// Has the same three fields as ExpensePaymentSplitEditModel, kept as a separate type for the
/// pending payload.
/// </summary>
public sealed class ExpensePendingPaymentSplit
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
}
