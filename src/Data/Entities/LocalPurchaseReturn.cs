/*
 * Stores a purchase return header in "PurchaseReturns" under a client-generated Guid key, with
 * indexes on ServerId, supplier, warehouse and the soft-delete flag.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("PurchaseReturns")]
public sealed class LocalPurchaseReturn
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    public DateTime ReturnDate { get; set; }

    [Indexed]
    public int SupplierId { get; set; }

    [Indexed]
    public int WarehouseId { get; set; }

    public decimal ReturnTax { get; set; }

    public decimal Discount { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal TotalCost { get; set; }

    public decimal RefundedAmount { get; set; }

    public decimal Balance { get; set; }

    /// <summary>
    /// A new return starts as "Completed", paid by "Cash", with no splits ("[]", an empty JSON
    /// array) and payment status "Pending", until a caller assigns other values.
    /// </summary>
    public string Status { get; set; } = "Completed";

    public string PaymentType { get; set; } = "Cash";

    public string PaymentSplitsJson { get; set; } = "[]";

    public string PaymentStatus { get; set; } = "Pending";

    public string? Note { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
