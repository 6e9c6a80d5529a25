/*
 * Outcome of deleting a purchase return. It tells apart a return removed only on the device from
 * one queued for deletion.
 */
namespace Mirelin.Maui.Models.PurchaseReturn;

public sealed class PurchaseReturnDeleteResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public bool LocalOnly { get; init; }

    /// <summary>
    /// localOnly picks the message: true gives the removed-locally text, false gives the
    /// queued-for-deletion text. Success is true in both cases.
    /// </summary>
    public static PurchaseReturnDeleteResult Ok(bool localOnly)
        => new()
        {
            Success = true,
            LocalOnly = localOnly,
            Message = localOnly
                ? "Purchase Return removed locally."
                : "Purchase Return queued for deletion."
        };

    public static PurchaseReturnDeleteResult Fail(string message)
        => new() { Success = false, Message = message };
}
