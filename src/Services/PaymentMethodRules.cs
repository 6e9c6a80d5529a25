/*
 * Decides by case-insensitive text matching whether a trimmed payment method name counts as a bank
 * method; a null or blank name never does.
 */
namespace Mirelin.Maui.Services;

public static class PaymentMethodRules
{
    public static bool IsBankMethod(string? paymentMethodName)
    {
        if (string.IsNullOrWhiteSpace(paymentMethodName))
            return false;

        var name = paymentMethodName.Trim();
        // Bank, check and chq must start the name, while cheque and chque may appear anywhere in
        // it.
        return name.StartsWith("Bank", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("cheque", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("chque", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("check", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("chq", StringComparison.OrdinalIgnoreCase);
    }
}
