namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Store fields sent in the push envelope. LocalKey is the local row key, negative for a store not
/// yet on the server; ServerId is null until then.
/// </summary>
public class StorePushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
}
