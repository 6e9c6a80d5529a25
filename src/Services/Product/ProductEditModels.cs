/*
 * Plain data shapes used by the product screens and sync. A detail view carries display names and
 * stock locations. A pending payload carries category, brand and unit ids plus nullable stock
 * fields. Save and delete results are built through paired Ok and Fail factories.
 */
namespace Mirelin.Maui.Services.Product;

/// <summary>
/// Category, brand and unit are held as names for display, not as ids.
/// </summary>
public sealed class ProductDetailItem
{
    public string LocalId { get; set; } = string.Empty;
    /// <summary>
    /// ServerId is nullable, while LocalId is a string that defaults to empty.
    /// </summary>
    public int? ServerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public decimal ProductCost { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal QuantityAlert { get; set; }
    public decimal AvailableQuantity { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string BrandName { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    /// <summary>
    /// These strings have no initializer, so they may be null, unlike the fields set to
    /// string.Empty.
    /// </summary>
    public string BarcodeSymbology { get; set; }
    public string Description { get; set; }
    public string ImageUrl { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }

    /// <summary>
    /// This starts as an empty list, so callers can add locations without a null check.
    /// </summary>
    public List<ProductStockLocationItem> StockLocations { get; set; }
        = new();
}

/// <summary>
/// Ok sets LocalId and leaves Message empty. Fail sets Message and leaves LocalId null.
/// </summary>
public sealed class ProductSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string LocalId { get; init; }

    public static ProductSaveResult Ok(string localId) => new()
    {
        Success = true,
        LocalId = localId
    };

    public static ProductSaveResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}

/// <summary>
/// This refers to category, brand and unit by numeric id, where the detail view uses names.
/// </summary>
public sealed class ProductPendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;

    public int CategoryId { get; set; }
    public string SubCategory { get; set; }
    public int BrandId { get; set; }
    public int UnitId { get; set; }

    public string BarcodeSymbology { get; set; }
    public string Description { get; set; }

    public decimal ProductPrice { get; set; }
    public decimal ProductCost { get; set; }

    public string TaxType { get; set; }
    public string DiscountType { get; set; }

    public decimal DiscountValue { get; set; }
    public decimal TaxValue { get; set; }
    public decimal QuantityAlert { get; set; }

    public string ImageUrl { get; set; }

    public string StockLocation { get; set; }
    /// <summary>
    /// Both stock amounts are nullable, so a payload can leave stock unset rather than sending
    /// zero.
    /// </summary>
    public decimal? StockQuantity { get; set; }
    public decimal? StockBaseQuantity { get; set; }

    public long BaseServerVersion { get; set; }

    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// Ok leaves Message as an empty string, and Fail carries the reason.
/// </summary>
public sealed class ProductDeleteResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static ProductDeleteResult Ok() => new()
    {
        Success = true
    };

    public static ProductDeleteResult Fail(string message) => new()
    {
        Success = false,
        Message = message
    };
}
