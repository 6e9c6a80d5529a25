namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// LocalKey is the local row key that lets a push reply be matched back to its row. ServerId is
/// null for a supplier that exists only on this device.
/// </summary>
public class SupplierPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string AccountNo { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
}
