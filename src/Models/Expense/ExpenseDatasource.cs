/*
 * Data shapes exchanged with the expense sync endpoints: the reply to a pushed expense, and one
 * page of incremental changes. That page lists changed expenses with their payment splits and,
 * separately, the ids of deleted ones. Each changed item and each push reply carries a
 * ChangedTicks value alongside its ids.
 */
using Mirelin.Maui.Models.Sync;

namespace Mirelin.Maui.Models.Expense;

/// <summary>Server response from POST api/sync/expenses/push.</summary>
public sealed class ExpensePushResponse
{
    public bool Success { get; set; }

    /// <summary>
    /// ServerId, Amount, PaymentMethod and BankId are nullable, so a reply may leave them out, and
    /// a reader cannot assume they are present even when Success is true.
    /// </summary>
    public bool Duplicate { get; set; }

    public string? LocalId { get; set; }

    public int? ServerId { get; set; }

    public long ChangedTicks { get; set; }

    public decimal? Amount { get; set; }

    public string? PaymentMethod { get; set; }

    public int? BankId { get; set; }
}

/// <summary>Server response from GET api/sync/expenses/incremental.</summary>
public sealed class ExpenseSyncResponse : IncrementalSyncPage
{
    public List<ExpenseSyncItem> Expenses { get; set; } = new();

    public List<int> DeletedExpenseIds { get; set; } = new();
}

public sealed class ExpenseSyncItem
{
    public int Id { get; set; }

    public string ExpenseTitle { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public DateTime ExpenseDate { get; set; }

    public int ExpCategoryId { get; set; }

    public int StoreId { get; set; }

    /// <summary>
    /// An item carries both a single PaymentMethod and BankId and a PaymentSplits list, which
    /// starts as an empty list.
    /// </summary>
    public string PaymentMethod { get; set; } = string.Empty;

    public int? BankId { get; set; }

    public List<ExpenseSyncPaymentSplit> PaymentSplits { get; set; } = new();

    public string? Description { get; set; }

    public string? ReferenceNumber { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    public long ChangedTicks { get; set; }
}

public sealed class ExpenseSyncPaymentSplit
{
    public string PaymentMethodName { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public int? BankAccountId { get; set; }
}
