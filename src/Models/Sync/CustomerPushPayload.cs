namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Customer fields sent in the push envelope. LocalKey is the local row key, negative for a
/// customer not yet on the server; ServerId is null until then. Source is "POS" or "Customer".
/// </summary>
public class CustomerPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? IDNumber { get; set; }
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public DateTime? DOB { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
}
