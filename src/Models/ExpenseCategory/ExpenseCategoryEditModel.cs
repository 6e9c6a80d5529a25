namespace Mirelin.Maui.Models.ExpenseCategory;

/// <summary>
/// Form model for adding or editing an expense category; ServerId 0 means a new category.
/// </summary>
public sealed class ExpenseCategoryEditModel
{
    public int ServerId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCountable { get; set; }
    public bool IsCountableInAccountSummeryReport { get; set; }
}
