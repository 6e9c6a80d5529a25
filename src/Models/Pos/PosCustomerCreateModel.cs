namespace Mirelin.Maui.Models.Pos;

/// <summary>
/// Quick customer entry from the point of sale: name and phone are required, email is optional.
/// </summary>
public sealed class PosCustomerCreateModel
{
    public string Name { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Email { get; set; }
}
