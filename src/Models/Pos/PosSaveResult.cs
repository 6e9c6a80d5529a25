/*
 * Result types for completing a sale and creating a customer at the point of sale. A successful
 * sale carries its local id and a fixed message; a failed one carries only its message.
 */
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Models.Pos;

public sealed class PosSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? LocalId { get; init; }

    public static PosSaveResult Ok(string localId) =>
        new() { Success = true, LocalId = localId, Message = "Sale completed successfully." };

    public static PosSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

/// <summary>
/// Unlike PosSaveResult it has no factories, so callers set Success, Message and Customer directly.
/// </summary>
public sealed class PosCustomerCreateResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public LocalCustomer? Customer { get; init; }
}
