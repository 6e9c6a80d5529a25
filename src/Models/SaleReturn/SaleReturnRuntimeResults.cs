/*
 * Result objects for loading and saving a sale return form, built through static Ok and Fail
 * factories.
 */
namespace Mirelin.Maui.Models.SaleReturn;

public sealed class SaleReturnFormLoadResult
{
    public bool Success { get; init; }
    public SaleReturnEditModel? Model { get; init; }
    public static SaleReturnFormLoadResult Ok(SaleReturnEditModel model) => new() { Success = true, Model = model };
    /// <summary>
    /// Fail leaves Model null, so callers check Success before reading it.
    /// </summary>
    public static SaleReturnFormLoadResult Fail(string message) => new() { Success = false, Message = message };
    public string Message { get; init; } = string.Empty;
}

public sealed class SaleReturnSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? LocalId { get; init; }
    public string? OperationType { get; init; }
    /// <summary>
    /// The message is chosen by an exact, case-sensitive match with "Create"; any other operation
    /// type gives the "updated" text.
    /// </summary>
    public static SaleReturnSaveResult Ok(string localId, string operationType) => new()
    {
        Success = true,
        LocalId = localId,
        OperationType = operationType,
        Message = operationType == "Create" ? "Sale Return saved offline successfully." : "Sale Return updated offline successfully."
    };
    public static SaleReturnSaveResult Fail(string message) => new() { Success = false, Message = message };
}
