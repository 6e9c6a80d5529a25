/*
 * Carries the outcome of a purchase reference synchronization: a success flag, a message and
 * counts of suppliers, payment methods and bank accounts. Ok sets all three counts with a fixed
 * success message.
 */
namespace Mirelin.Maui.Services.Sync;

public sealed class PurchaseReferenceSyncResult
{
public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int SupplierCount { get; init; }

    public int PaymentMethodCount { get; init; }

    public int BankAccountCount { get; init; }

    public static PurchaseReferenceSyncResult Ok(
        int supplierCount,
        int paymentMethodCount,
        int bankAccountCount)
    {
        return new PurchaseReferenceSyncResult
        {
            Success = true,
            SupplierCount = supplierCount,
            PaymentMethodCount = paymentMethodCount,
            BankAccountCount = bankAccountCount,
            Message = "Purchase references synchronized successfully."
        };
    }

    /// <summary>
    /// A failed result keeps every count at its default of zero and carries only the caller's
    /// message.
    /// </summary>
    public static PurchaseReferenceSyncResult Fail(string message)
    {
        return new PurchaseReferenceSyncResult
        {
            Success = false,
            Message = message
        };
    }
}
