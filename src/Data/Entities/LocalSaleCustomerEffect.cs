/*
 * Keeps at most one customer adjustment per sale in "SaleCustomerEffects", keyed by SaleLocalId,
 * holding separate balance and bonus deltas alongside base total, paid and bonus figures.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("SaleCustomerEffects")]
public sealed class LocalSaleCustomerEffect
{
    [PrimaryKey]
    public string SaleLocalId { get; set; } = string.Empty;

    [Indexed]
    public int CustomerId { get; set; }

    public decimal BalanceDelta { get; set; }

    public decimal BonusDelta { get; set; }

    public decimal BaseTotalCost { get; set; }

    public decimal BasePaidAmount { get; set; }

    public decimal BaseBonus { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
