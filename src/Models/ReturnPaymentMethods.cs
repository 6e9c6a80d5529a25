using System.Text.Json;

namespace Mirelin.Maui.Models;

/// <summary>
/// Reads and writes the comma-joined PaymentType of a return ("Cash, Bank Transfer") and restores
/// its payment splits.
/// </summary>
public static class ReturnPaymentMethods
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Trims the name; "cash" becomes "Cash" and "bank transfer" (any case or spacing) becomes
    /// "Bank Transfer". Null or blank gives "".
    /// </summary>
    public static string Normalize(string? name)
    {
        var trimmed = (name ?? string.Empty).Trim();

        if (string.Equals(trimmed, "Cash", StringComparison.OrdinalIgnoreCase))
            return "Cash";

        if (string.Equals(trimmed.Replace(" ", string.Empty), "BankTransfer", StringComparison.OrdinalIgnoreCase))
            return "Bank Transfer";

        return trimmed;
    }

    /// <summary>
    /// Splits a comma-joined PaymentType into normalised names, dropping blanks and
    /// case-insensitive duplicates.
    /// </summary>
    public static List<string> Split(string? paymentType)
    {
        return (paymentType ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads the stored splits. When none can be read, one split per method of the PaymentType is
    /// built; a single method takes the whole total, several start at 0.
    /// </summary>
    public static List<ReturnPaymentSplit> Restore(string? paymentSplitsJson, string? paymentType, decimal total)
    {
        List<ReturnPaymentSplit>? splits = null;

        if (!string.IsNullOrWhiteSpace(paymentSplitsJson))
        {
            try
            {
                splits = JsonSerializer.Deserialize<List<ReturnPaymentSplit>>(paymentSplitsJson, JsonOptions);
            }
            catch (JsonException)
            {
                splits = null;
            }
        }

        if (splits is { Count: > 0 })
        {
            foreach (var split in splits)
                split.PaymentMethodName = Normalize(split.PaymentMethodName);

            return splits;
        }

        var methods = Split(paymentType);

        return methods
            .Select(method => new ReturnPaymentSplit
            {
                PaymentMethodName = method,
                Amount = methods.Count == 1 ? total : 0m
            })
            .ToList();
    }
}
