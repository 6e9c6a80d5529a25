using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Customer balance change from one sale return, one row per return, kept until the server acknowledges it.
/// </summary>
[Table("SaleReturnCustomerEffects")]
public sealed class LocalSaleReturnCustomerEffect
{
    [PrimaryKey]
    public string SaleReturnLocalId { get; set; } = string.Empty;

    [Indexed]
    public int CustomerId { get; set; }

    public decimal BalanceDelta { get; set; }

    public decimal BonusDelta { get; set; }

    public decimal BaseBalanceImpact { get; set; }

    public bool IsServerBackedBaseline { get; set; }

    public bool IsAcknowledged { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
