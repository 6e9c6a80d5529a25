/*
 * Result of saving a purchase return offline. It carries the return's local id and whether the
 * save was a create or an update.
 */
namespace Mirelin.Maui.Models.PurchaseReturn;

public sealed class PurchaseReturnSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? LocalId { get; init; }
    public string? OperationType { get; init; }

    /// <summary>
    /// The match on "Create" is exact and case-sensitive: "Create" gives the saved text, while
    /// "Update", "create" or any other value gives the updated text.
    /// </summary>
    public static PurchaseReturnSaveResult Ok(string localId, string operationType)
        => new()
        {
            Success = true,
            LocalId = localId,
            OperationType = operationType,
            Message = operationType == "Create"
                ? "Purchase Return saved offline successfully."
                : "Purchase Return updated offline successfully."
        };

    /// <summary>
    /// Fail leaves LocalId and OperationType null.
    /// </summary>
    public static PurchaseReturnSaveResult Fail(string message)
        => new() { Success = false, Message = message };
}
