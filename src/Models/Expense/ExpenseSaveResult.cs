/*
 * Results returned by offline expense save and delete, each built through Ok or Fail so that the
 * user-facing message is chosen in one place.
 */
namespace Mirelin.Maui.Models.Expense;

public sealed class ExpenseSaveResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? LocalId { get; init; }

    public string? OperationType { get; init; }

    /// <summary>
    /// The message depends on an exact, case-sensitive match with "Create", so any other
    /// operationType, such as "create" or "Update", yields the updated message. Fail leaves LocalId
    /// and OperationType null.
    /// </summary>
    public static ExpenseSaveResult Ok(string localId, string operationType) =>
        new()
        {
            Success = true,
            LocalId = localId,
            OperationType = operationType,
            Message = operationType == "Create"
                ? "Expense saved offline successfully."
                : "Expense updated offline successfully.",
        };

    public static ExpenseSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class ExpenseDeleteResult
{
    public bool Success { get; init; }

    public bool LocalOnly { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// LocalOnly is stored alongside the message, so callers can branch on the flag rather than on
    /// the message text.
    /// </summary>
    public static ExpenseDeleteResult Ok(bool localOnly) =>
        new()
        {
            Success = true,
            LocalOnly = localOnly,
            Message = localOnly
                ? "Expense removed locally."
                : "Expense queued for deletion.",
        };

    public static ExpenseDeleteResult Fail(string message) =>
        new() { Success = false, Message = message };
}
