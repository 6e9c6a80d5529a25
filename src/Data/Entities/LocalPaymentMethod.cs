/*
 * Stores a payment method in "PaymentMethods" keyed by server id, with an indexed name and flags
 * for whether it is enabled and whether it is a system default.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PaymentMethods")]
public sealed class LocalPaymentMethod
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string PaymentMethodName { get; set; } = string.Empty;

    public string? Description { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsSystemDefault { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    public long LastChangedTicks { get; set; }
}
