using System.Text.Json;

namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// Reads the payment splits stored as JSON on a local purchase return.
/// </summary>
public static class PurchaseReturnPaymentSplitJson
{
    /// <summary>
    /// JSON that is blank, unreadable or holds no split gives one split per method named in
    /// paymentType (e.g. "Cash, Bank Transfer"), each with no amount.
    /// </summary>
    public static List<ReturnPaymentSplit> Deserialize(string? json, string? paymentType)
    {
        List<ReturnPaymentSplit>? splits = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(json))
                splits = JsonSerializer.Deserialize<List<ReturnPaymentSplit>>(json);
        }
        catch (JsonException)
        {
        }

        if (splits is { Count: > 0 })
            return splits;

        return (paymentType ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(method => new ReturnPaymentSplit { PaymentMethodName = method })
            .ToList();
    }
}
