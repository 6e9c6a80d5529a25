using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Unit;

/// <summary>
/// Form model for creating or editing a unit; ServerId 0 means a new unit.
/// </summary>
public sealed class UnitEditModel
{
    public int ServerId { get; set; }

    [Required(ErrorMessage = "Unit Name is required.")]
    [StringLength(100, ErrorMessage = "Unit Name cannot exceed 100 characters.")]
    public string UnitName { get; set; } = string.Empty;
}
