/*
 * Form model for adding or editing a warehouse, checked by data-annotation attributes: name and
 * phone are required, and phone and email must be well formed when given.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Location;

public sealed class WarehouseEditModel
{
    public int ServerId { get; set; }

    [Required(ErrorMessage = "Warehouse Name is required")]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Phone Number is required")]
    [Phone(ErrorMessage = "Invalid Phone Number")]
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// Email may stay null, because EmailAddress only checks a value that is present.
    /// </summary>
    [EmailAddress(ErrorMessage = "Invalid Email Address")]
    public string? Email { get; set; }

    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
}
