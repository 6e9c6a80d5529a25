/*
 * Product form model validated through data annotations. Name and code are required; price, cost
 * and stock must be non-negative; the quantity alert has an upper bound. CustomValidation ties
 * three static validators to category, brand and unit, and each validator treats 0 as nothing
 * selected.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Product;

public sealed class ProductEditModel
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }

    [Required(ErrorMessage = "Product Name is required.")]
    [MaxLength(100, ErrorMessage = "Product Name cannot exceed 100 characters.")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Code is required.")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// An int defaults to 0, which Required would accept, so this custom check is what rejects an
    /// unset id.
    /// </summary>
    [CustomValidation(typeof(ProductEditModel), nameof(ValidateCategoryId))]
    public int CategoryId { get; set; }

    public string? SubCategory { get; set; }

    [CustomValidation(typeof(ProductEditModel), nameof(ValidateBrandId))]
    public int BrandId { get; set; }

    [CustomValidation(typeof(ProductEditModel), nameof(ValidateUnitId))]
    public int UnitId { get; set; }

    [MaxLength(500, ErrorMessage = "Description cannot exceed 500 characters.")]
    public string? Description { get; set; }

    /// <summary>
    /// The double bounds of Range are applied to the decimal value: 0 passes and -0.01 fails.
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "Please enter a valid Price.")]
    public decimal ProductPrice { get; set; }

    [Range(0, double.MaxValue, ErrorMessage = "Please enter a valid cost.")]
    public decimal ProductCost { get; set; }

    public string? TaxType { get; set; }

    public string? DiscountType { get; set; }

    public decimal DiscountValue { get; set; }

    public decimal TaxValue { get; set; }

    /// <summary>
    /// Accepts 0 through 9,999,999 inclusive; 10,000,000 fails.
    /// </summary>
    [Range(0, 9999999, ErrorMessage = "Please enter a valid quantity.")]
    public decimal QuantityAlert { get; set; }

    [Range(0, double.MaxValue, ErrorMessage = "Available stock cannot be negative.")]
    public decimal AvailableStock { get; set; }

    /// <summary>
    /// New products default to Code128 symbology and to managed stock.
    /// </summary>
    public string BarcodeSymbology { get; set; } = "Code128";

    public string? StockLocation { get; set; }

    public bool ManageStock { get; set; } = true;
    public string? ImageUrl { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Returns an error for 0 and Success for any other id, negatives included. For example, 0
    /// fails while 5 and -1 pass; the brand and unit checks below follow the same rule.
    /// </summary>
    public static ValidationResult? ValidateCategoryId(int categoryId, ValidationContext validationContext)
    {
        return categoryId == 0
            ? new ValidationResult("Category is required.")
            : ValidationResult.Success;
    }

    public static ValidationResult? ValidateBrandId(int brandId, ValidationContext validationContext)
    {
        return brandId == 0
            ? new ValidationResult("Brand is required.")
            : ValidationResult.Success;
    }

    public static ValidationResult? ValidateUnitId(int unitId, ValidationContext validationContext)
    {
        return unitId == 0
            ? new ValidationResult("Unit is required.")
            : ValidationResult.Success;
    }
}
