/*
 * Holds default settings as a single row in "DefaultSettingSnapshot": currency display, company
 * contact details, operational options and a change-tick stamp. Because Id defaults to 1 and is
 * the primary key, every instance built without setting Id targets the same row, so saving one
 * replaces or conflicts with the existing snapshot rather than adding a second.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("DefaultSettingSnapshot")]
public sealed class LocalDefaultSetting
{
    [PrimaryKey]
    public int Id { get; set; } = 1; // Singleton row — always 1

    // Defaults
    public int ServerId { get; set; }

    public int CurrencyId { get; set; }

    public string CurrencyName { get; set; } = string.Empty;

    public string CurrencyCode { get; set; } = string.Empty;

    /// <summary>
    /// A new instance shows "$" until a stored or assigned symbol replaces it.
    /// </summary>
    public string CurrencySymbol { get; set; } = "$";

    /// <summary>
    /// Defaults to 0 on a new instance.
    /// </summary>
    public decimal CurrencyExchangeRate { get; set; }

    public bool IsCurrencyIconRightSide { get; set; }

    // Company / Business
    public string CompanyName { get; set; } = string.Empty;

    public string? LogoPath { get; set; }

    public string DefaultEmail { get; set; } = string.Empty;

    public string CompanyPhone { get; set; } = string.Empty;

    public string? CompanyPhone2 { get; set; }

    public string? WebsiteUrl { get; set; }

    public string Country { get; set; } = string.Empty;

    public string State { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string? Footer { get; set; }

    public string? DevelopedBy { get; set; }

    public string? City { get; set; }

    public string? Address { get; set; }

    public int CustomerId { get; set; }

    public string? DefaultWarehouse { get; set; }

    // Operational Thresholds
    public string? DateFormat { get; set; }

    public bool CustomerBonusEnabled { get; set; }

    public bool VatEnabled { get; set; }

    public decimal VatValue { get; set; }

    /// <summary>
    /// Nullable, so a missing closing time is null rather than midnight (TimeSpan.Zero).
    /// </summary>
    public TimeSpan? ClosingTime { get; set; }

    public long LastChangedTicks { get; set; }
}
