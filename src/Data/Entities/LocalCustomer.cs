/*
 * Maps a customer to the "Customers" table keyed by server id, with Name indexed for lookups.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Customers")]
public sealed class LocalCustomer
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string Name { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string? IDNumber { get; set; }

    public string? Email { get; set; }

    /// <summary>
    /// OpeningBalance and BonusBalance are non-nullable decimals, so a new instance starts both at
    /// 0 rather than null.
    /// </summary>
    public decimal OpeningBalance { get; set; }

    /// <summary>
    /// DOB is nullable, so an unknown birth date is null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? DOB { get; set; }

    public string? Country { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public decimal BonusBalance { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    public long LastChangedTicks { get; set; }

    public bool IsDeletedLocally { get; set; }
}
