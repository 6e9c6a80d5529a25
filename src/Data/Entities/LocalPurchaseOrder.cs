/*
 * Stores a purchase order header in "PurchaseOrders" under a client-generated Guid key, with
 * indexes on ServerId, supplier, warehouse and the soft-delete flag. Money figures are decimals,
 * and Status, PaymentStatus and PaymentType are free strings that start empty.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseOrders")]
public sealed class LocalPurchaseOrder
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    public DateTime OrderDate { get; set; }

    [Indexed]
    public int SupplierId { get; set; }

    [Indexed]
    public int WarehouseId { get; set; }

    public int CurrencyId { get; set; }

    public decimal OrderTax { get; set; }

    public decimal Discount { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal TotalCost { get; set; }

    /// <summary>
    /// PaidAmount and Balance are stored separately; nothing here derives Balance from TotalCost
    /// and PaidAmount, so Balance holds whatever was last written.
    /// </summary>
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }

    public string Status { get; set; } = string.Empty;

    public string PaymentStatus { get; set; } = string.Empty;

    public string PaymentType { get; set; } = string.Empty;

    public string? Note { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
