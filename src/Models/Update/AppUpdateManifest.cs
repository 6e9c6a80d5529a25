namespace Mirelin.Maui.Models.Update;

/// <summary>
/// The server's answer to the version check. LatestBuild is compared with the installed build when
/// it is above zero, otherwise LatestVersion is compared with the installed version.
/// </summary>
public sealed class AppUpdateManifest
{
    public bool Enabled { get; set; }
    public int LatestBuild { get; set; }
    public string? LatestVersion { get; set; }
    public int MinimumSupportedBuild { get; set; }
    public string? MinimumSupportedVersion { get; set; }
    public bool Mandatory { get; set; }
    public bool AutoInstall { get; set; }

    /// <summary>
    /// "store", "play" and "msix" open DownloadUrl in the system; any other channel downloads and
    /// runs the package.
    /// </summary>
    public string? Channel { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public string? FileName { get; set; }
    public string? InstallArguments { get; set; }
    public string? ReleaseNotes { get; set; }
}
