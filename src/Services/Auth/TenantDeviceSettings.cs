namespace Mirelin.Maui.Services.Auth;

/// <summary>
/// Per-device values remembered between sign-ins: the company slug, the last email and the
/// company branding shown on the login page.
/// </summary>
public static class TenantDeviceSettings
{
    private const string TenantSlugKey = "mirelin.tenant.slug";
    private const string LastEmailKey = "mirelin.tenant.last_email";
    private const string CompanyNameKey = "mirelin.tenant.company_name";
    private const string CompanyLogoKey = "mirelin.tenant.company_logo";

    public static string GetTenantSlug() => Preferences.Default.Get(TenantSlugKey, string.Empty);

    public static void SaveTenantSlug(string slug) =>
        Preferences.Default.Set(TenantSlugKey, (slug ?? string.Empty).Trim().ToLowerInvariant());

    public static string GetLastEmail() => Preferences.Default.Get(LastEmailKey, string.Empty);

    public static void SaveLastEmail(string email) =>
        Preferences.Default.Set(LastEmailKey, (email ?? string.Empty).Trim());

    /// <summary>
    /// A null value removes the stored one.
    /// </summary>
    public static void SaveBranding(string? companyName, string? logoPath)
    {
        SetOrRemove(CompanyNameKey, companyName);
        SetOrRemove(CompanyLogoKey, logoPath);
    }

    public static string GetCompanyName() => Preferences.Default.Get(CompanyNameKey, string.Empty);

    public static string GetCompanyLogo() => Preferences.Default.Get(CompanyLogoKey, string.Empty);

    private static void SetOrRemove(string key, string? value)
    {
        if (value is null)
            Preferences.Default.Remove(key);
        else
            Preferences.Default.Set(key, value);
    }
}
