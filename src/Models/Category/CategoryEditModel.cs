/*
 * Holds the editable fields of a category form, with data-annotation rules that reject a blank
 * name, a negative profit percent and a bonus outside 0 to 100.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Category;

public sealed class CategoryEditModel
{
    public int ServerId { get; set; }

    [Required(ErrorMessage = "Category Name is required.")]
    [StringLength(100, ErrorMessage = "Category Name cannot exceed 100 characters.")]
    public string CategoryName { get; set; } = string.Empty;

    /// <summary>
    /// A null value passes because Range only checks values that are present, and the upper bound
    /// is double.MaxValue, so in practice only the zero floor applies.
    /// </summary>
    [Range(0, double.MaxValue, ErrorMessage = "Profit % cannot be negative.")]
    public decimal? ProfitPercent { get; set; }

    [Range(0, 100, ErrorMessage = "Customer Bonus % must be between 0 and 100.")]
    public decimal? BonusPercent { get; set; }

    public bool PriceLocked { get; set; }
}
