/*
 * Data shapes for the expense category list and for the results of saving or deleting a category,
 * following the same Ok and Fail pattern as the customer results.
 */
namespace Mirelin.Maui.Models.ExpenseCategory;

public sealed class ExpenseCategoryListItem
{
    public int ServerId { get; set; }

    public string CategoryName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool IsCountable { get; set; }

    public bool IsCountableInAccountSummeryReport { get; set; }

    public string? AddedByName { get; set; }

    public DateTime AddedDateTime { get; set; }

    /// <summary>
    /// True only for a negative ServerId, so -1 is pending and 0 is not.
    /// </summary>
    public bool IsPendingCreate => ServerId < 0;
}

public sealed class ExpenseCategorySaveResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int ServerId { get; init; }

    /// <summary>
    /// Ok leaves Message empty and Fail leaves ServerId at 0, so an id of 0 alone does not tell
    /// success from failure.
    /// </summary>
    public static ExpenseCategorySaveResult Ok(int serverId) =>
        new() { Success = true, ServerId = serverId };

    public static ExpenseCategorySaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class ExpenseCategoryDeleteResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public static ExpenseCategoryDeleteResult Ok() =>
        new() { Success = true };

    public static ExpenseCategoryDeleteResult Fail(string message) =>
        new() { Success = false, Message = message };
}
