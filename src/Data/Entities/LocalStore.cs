using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Store cache keyed by server id; negative ids are stores created here and not yet synced.
/// </summary>
[Table("Stores")]
public sealed class LocalStore
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string StoreName { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string PhoneNumber { get; set; } = string.Empty;

    public string? Country { get; set; }

    public string? City { get; set; }

    public string? ZipCode { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    public long LastChangedTicks { get; set; }
}
