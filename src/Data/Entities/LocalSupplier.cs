/*
 * Maps one supplier to the Suppliers SQLite table, keyed by its int ServerId. The row holds
 * contact details, address, opening balance and bank details.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Supplier cache keyed by server id; negative ids are suppliers created here and not yet synced.
/// </summary>
[Table("Suppliers")]
public sealed class LocalSupplier
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string Name { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// A fixed starting figure; LocalSupplierBalance keeps a separate balance row for each supplier
    /// id.
    /// </summary>
    public decimal OpeningBalance { get; set; }

    public string? Country { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    /// <summary>
    /// Bank fields are non-null strings that default to empty, unlike the nullable Email, Country,
    /// City and Address.
    /// </summary>
    public string BankName { get; set; } = string.Empty;

    public string AccountNo { get; set; } = string.Empty;

    public string AccountName { get; set; } = string.Empty;

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    /// <summary>
    /// Indexed so queries can filter on rows flagged as deleted.
    /// </summary>
    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
