namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Warehouse fields sent in the push envelope. LocalKey is the local row key, negative for a
/// warehouse not yet on the server; ServerId is null until then.
/// </summary>
public class WarehousePushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
}
