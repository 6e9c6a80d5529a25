/*
 * Loads the single default-settings row from the local database and caches its company name and
 * logo path in device settings, raising BrandingChanged so listeners can refresh. It also turns a
 * stored logo path into a displayable URL and formats money with the configured currency symbol
 * and side.
 */
using System.Globalization;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Settings;

public sealed class DefaultSettingLocalService
{
    private readonly LocalDatabase _localDatabase;

    public DefaultSettingLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<LocalDefaultSetting?> GetAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();
        // Settings are one row with Id 1; the result is null when it is missing.
        return await db.Table<LocalDefaultSetting>().Where(x => x.Id == 1).FirstOrDefaultAsync();
    }

    public async Task RefreshBrandingAsync(bool notify = true)
    {
        var setting = await GetAsync();
        CacheBranding(setting, notify);
    }

    public void CacheBranding(LocalDefaultSetting? setting, bool notify = true)
    {
        TenantDeviceSettings.SaveBranding(setting?.CompanyName, setting?.LogoPath);
        // With notify false the cache is updated without running any BrandingChanged handler.
        if (notify)
        {
            BrandingChanged?.Invoke();
        }
    }

    public event Action? BrandingChanged;

    public string CachedCompanyName => TenantDeviceSettings.GetCompanyName();

    public string CachedLogoPath => TenantDeviceSettings.GetCompanyLogo();

    public static string ResolveLogoUrl(string? logoPath)
    {
        // Blank paths and stock-icon paths map to the bundled icon; other relative paths are
        // joined to a fixed base with exactly one slash.
        if (string.IsNullOrWhiteSpace(logoPath)
            || logoPath.Contains("stockicon.png", StringComparison.OrdinalIgnoreCase))
        {
            return "img/stockicon.png";
        }

        if (logoPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || logoPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || logoPath.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return logoPath;
        }

        return $"{"https://pos.example/".TrimEnd('/')}/{logoPath.TrimStart('/')}";
    }

    public string FormatMoney(decimal amount, LocalDefaultSetting? setting)
    {
        var symbol = string.IsNullOrWhiteSpace(setting?.CurrencySymbol) ? "$" : setting.CurrencySymbol;
        // Always en-US grouping with two decimals: 1234.5 shows as $1,234.50, or 1,234.50 $ with a
        // right-side symbol.
        var number = amount.ToString("N2", CultureInfo.GetCultureInfo("en-US"));
        return setting?.IsCurrencyIconRightSide == true ? $"{number} {symbol}" : $"{symbol}{number}";
    }

    public string FormatCompactMoney(decimal amount, LocalDefaultSetting? setting)
    {
        var absolute = Math.Abs(amount);
        // From one million up the value is scaled to M or B; -2,500,000 gives $-2.5M.
        if (absolute < 1_000_000m)
        {
            return FormatMoney(amount, setting);
        }

        var symbol = string.IsNullOrWhiteSpace(setting?.CurrencySymbol) ? "$" : setting.CurrencySymbol;
        var divisor = absolute >= 1_000_000_000m ? 1_000_000_000m : 1_000_000m;
        var suffix = absolute >= 1_000_000_000m ? "B" : "M";
        var number = (absolute / divisor).ToString("0.##", CultureInfo.InvariantCulture);
        var sign = amount < 0 ? "-" : string.Empty;

        return setting?.IsCurrencyIconRightSide == true
            ? $"{sign}{number}{suffix} {symbol}"
            : $"{symbol}{sign}{number}{suffix}";
    }
}
