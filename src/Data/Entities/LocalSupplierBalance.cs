using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// One balance row per supplier, splitting the server figure from unsent local changes.
/// </summary>
[Table("SupplierBalances")]
public sealed class LocalSupplierBalance
{
    [PrimaryKey]
    public int SupplierId { get; set; }

    public decimal ServerBalance { get; set; }

    public decimal PendingDelta { get; set; }

    public DateTime LastSyncedAtUtc { get; set; }

    [Ignore]
    public decimal AvailableBalance => ServerBalance + PendingDelta;
}
