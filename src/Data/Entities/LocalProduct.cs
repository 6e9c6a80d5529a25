/*
 * Stores a product in "Products" under a client-generated Guid key, with a nullable indexed
 * ServerId and indexed Name and Code for search. Stock is kept as separate decimal figures: a
 * synced quantity, a pending local delta and a base quantity, plus a nullable StockQuantity.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Products")]
public sealed class LocalProduct
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public string Name { get; set; } = string.Empty;

    [Indexed]
    public string Code { get; set; } = string.Empty;

    public int CategoryId { get; set; }

    public string? SubCategory { get; set; }

    public int BrandId { get; set; }

    public int UnitId { get; set; }

    public string? BarcodeSymbology { get; set; }

    public string? Description { get; set; }

    public string? TaxType { get; set; }

    public string? DiscountType { get; set; }

    public decimal QuantityAlert { get; set; }

    public decimal ProductPrice { get; set; }

    public decimal ProductCost { get; set; }

    public decimal DiscountValue { get; set; }

    public decimal TaxValue { get; set; }

    /// <summary>
    /// No property here combines SyncedStockQuantity and StockPendingDelta, so any available-stock
    /// figure must be computed by readers of these columns.
    /// </summary>
    public decimal SyncedStockQuantity { get; set; }

    public decimal StockPendingDelta { get; set; }

    public decimal StockBaseQuantity { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? StockLocation { get; set; }

    public string? ImageUrl { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    /// <summary>
    /// Nullable, so null stays distinct from a stock of 0.
    /// </summary>
    public decimal? StockQuantity { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    public DateTime? IssueDate { get; set; }

    public DateTime? ExpiryDate { get; set; }

    public long LastChangedTicks { get; set; }
}
