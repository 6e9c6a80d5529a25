/*
 * Caches one balance row per customer in "CustomerBalances", split into a server figure and a
 * local adjustment.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("CustomerBalances")]
public sealed class LocalCustomerBalance
{
    [PrimaryKey]
    public int CustomerId { get; set; }

    public decimal ServerBalance { get; set; }

    public decimal PendingDelta { get; set; }

    public DateTime LastSyncedAtUtc { get; set; }

    /// <summary>
    /// Not stored; e.g. ServerBalance 100 and PendingDelta -30 give AvailableBalance 70.
    /// </summary>
    [Ignore]
    public decimal AvailableBalance => ServerBalance + PendingDelta;
}
