/*
 * Keeps at most one supplier adjustment per purchase in "PurchaseSupplierEffects", keyed by
 * PurchaseLocalId, recording the delta, the base total and paid amounts, and an optional previous
 * delta.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseSupplierEffects")]
public sealed class LocalPurchaseSupplierEffect
{
    [Indexed]
    public int SupplierId { get; set; }

    [PrimaryKey]
    public string PurchaseLocalId { get; set; } = string.Empty;

    public decimal Delta { get; set; }

    public decimal BaseTotalCost { get; set; }

    public decimal BasePaidAmount { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
