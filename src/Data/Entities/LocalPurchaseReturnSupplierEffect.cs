/*
 * Keeps at most one supplier adjustment per purchase return in "PurchaseReturnSupplierEffects",
 * since PurchaseReturnLocalId is the primary key, while SupplierId is only indexed so one supplier
 * can own many rows.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseReturnSupplierEffects")]
public sealed class LocalPurchaseReturnSupplierEffect
{
    [Indexed]
    public int SupplierId { get; set; }

    [PrimaryKey]
    public string PurchaseReturnLocalId { get; set; } = string.Empty;

    public decimal Delta { get; set; }

    public decimal BaseTotalCost { get; set; }

    public string BasePaymentStatus { get; set; } = "Pending";

    public bool IsServerBackedBaseline { get; set; }

    public decimal? PreviousDelta { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
