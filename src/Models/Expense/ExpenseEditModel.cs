/*
 * Mutable form state for creating or editing an expense: one header plus a list of payment splits.
 * Each split names its payment method by name and can optionally point at a bank account.
 */
namespace Mirelin.Maui.Models.Expense;

public sealed class ExpenseEditModel
{    
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string ExpenseTitle { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to the device's local clock at construction, so a new form starts on the current
    /// date and time.
    /// </summary>
    public DateTime ExpenseDate { get; set; } = DateTime.Now;
    public int ExpCategoryId { get; set; }
    public int StoreId { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Description { get; set; }
    public List<ExpensePaymentSplitEditModel> PaymentSplits { get; set; } = new();
}

public sealed class ExpensePaymentSplitEditModel
{    
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
}
