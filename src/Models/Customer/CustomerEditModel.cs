/*
 * Holds the customer form's fields with DataAnnotations rules. Name and PhoneNumber are required,
 * and Email is format-checked only when given, since EmailAddress accepts null.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Customer;

/// <summary>
/// Form model for creating or editing a customer; ServerId 0 means a new customer.
/// </summary>
public sealed class CustomerEditModel
{
    public int ServerId { get; set; }

    [Required(ErrorMessage = "Name is required.")]
    public string Name { get; set; } = string.Empty;

    [EmailAddress(ErrorMessage = "Invalid Email Address.")]
    public string? Email { get; set; }

    /// <summary>
    /// Presence and phone format are checked separately, each with its own message.
    /// </summary>
    [Required(ErrorMessage = "Phone Number is required.")]
    [Phone(ErrorMessage = "Invalid Phone Number.")]
    public string PhoneNumber { get; set; } = string.Empty;

    /// <summary>
    /// These optional fields carry no validation attributes, so any value or null passes.
    /// </summary>
    public DateTime? DOB { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? IDNumber { get; set; }
    public string? Address { get; set; }
}
