/*
 * Stores a sale header in "Sales" keyed by LocalId, with indexes on ServerId, customer and store;
 * IsReturn marks return sales kept in the same table.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Sales")]
public sealed class LocalSale
{
    /// <summary>
    /// LocalId has no generated default here, so each sale needs a distinct key assigned before it
    /// is inserted.
    /// </summary>
    [PrimaryKey]
    public string LocalId { get; set; } = string.Empty;

    [Indexed]
    public int? ServerId { get; set; }

    public DateTime SaleDate { get; set; }

    [Indexed]
    public int CustomerId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public decimal OrderTax { get; set; }

    public decimal Discount { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal TotalCost { get; set; }

    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }

    public string Status { get; set; } = string.Empty;

    public string PaymentStatus { get; set; } = string.Empty;

    public string PaymentType { get; set; } = string.Empty;

    /// <summary>
    /// Nullable with no default, so readers may see null here, where expense and purchase return
    /// rows start with "[]".
    /// </summary>
    public string? PaymentSplitsJson { get; set; }

    public string? Note { get; set; }

    public bool IsReturn { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? SalespersonUserId { get; set; }

    public string? SalespersonName { get; set; }

    public string? RefpersonName { get; set; }

    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
