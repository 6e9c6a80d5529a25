/*
 * Maps one sale return header to the SaleReturns SQLite table. It is keyed by a local GUID, so the
 * row can be saved before the server assigns an id. Payment splits are stored as JSON text in a
 * single column rather than as child rows.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Sale return header, linked to its sale and, once synced, to the server by ServerId.
/// </summary>
[Table("SaleReturns")]
public sealed class LocalSaleReturn
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    public string SaleLocalId { get; set; } = string.Empty;

    public int? SaleId { get; set; }

    public DateTime ReturnDate { get; set; }

    [Indexed]
    public int CustomerId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public decimal ReturnTax { get; set; }

    public decimal TotalDiscount { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal TotalRefund { get; set; }

    public decimal PaidAmount { get; set; }

    public decimal RefundBalance { get; set; }

    public string Status { get; set; } = string.Empty;

    public string PaymentStatus { get; set; } = string.Empty;

    public string PaymentType { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "[]", an empty JSON array, so a return with no splits still holds parseable
    /// JSON.
    /// </summary>
    public string PaymentSplitsJson { get; set; } = "[]";

    public string? ReturnReason { get; set; }

    public string? Notes { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? SalesReturnPersonUserId { get; set; }

    public string? SalesReturnPersonName { get; set; }

    /// <summary>
    /// Indexed so queries can filter out rows flagged as deleted without scanning the table.
    /// </summary>
    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
