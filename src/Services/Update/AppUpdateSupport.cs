using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Mirelin.Maui.Models.Update;
using Mirelin.Maui.Services.Api;

namespace Mirelin.Maui.Services.Update;

public static class AppUpdatePlatform
{
    private const string ChannelPreferenceKey = "mirelin.update.channel";

    public static string CurrentPlatform =>
#if ANDROID
        "android";
#elif IOS
        "ios";
#elif MACCATALYST
        "maccatalyst";
#elif WINDOWS
        "windows";
#else
        "unknown";
#endif

    public static string CurrentChannel
    {
        get
        {
            var overrideChannel =
#if UPDATE_CHANNEL_FDROID
                "fdroid";
#elif UPDATE_CHANNEL_PLAY
                "play";
#elif UPDATE_CHANNEL_STORE
                "store";
#elif UPDATE_CHANNEL_DIRECT
                "direct";
#else
                "";
#endif

            if (!string.IsNullOrWhiteSpace(overrideChannel))
            {
                return overrideChannel.Trim().ToLowerInvariant();
            }

            var stored = Preferences.Default.Get(ChannelPreferenceKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(stored))
            {
                return stored.Trim().ToLowerInvariant();
            }

            return CurrentPlatform switch
            {
                "android" => "store",
                "ios" => "store",
                "maccatalyst" => "store",
                _ => "direct"
            };
        }
    }

    public static void SetChannel(string? channel)
    {
        if (string.IsNullOrWhiteSpace(channel))
        {
            Preferences.Default.Remove(ChannelPreferenceKey);
            return;
        }

        Preferences.Default.Set(ChannelPreferenceKey, channel.Trim().ToLowerInvariant());
    }
}

public sealed class AppUpdateService
{
    private readonly ApiClient _apiClient;
    private readonly PlatformAppUpdateInstaller _installer;

    public AppUpdateService(ApiClient apiClient, PlatformAppUpdateInstaller installer)
    {
        _apiClient = apiClient;
        _installer = installer;
    }

    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var platform = AppUpdatePlatform.CurrentPlatform;
            var channel = AppUpdatePlatform.CurrentChannel;
            if (string.Equals(platform, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                return AppUpdateCheckResult.NoUpdate();
            }

            var currentBuild = ParseBuild(AppInfo.Current.BuildString);
            var url = $"api/app/version?platform={Uri.EscapeDataString(platform)}&channel={Uri.EscapeDataString(channel)}&currentBuild={currentBuild}";

            using var response = await _apiClient.GetAsync(url, requiresAuth: false, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return AppUpdateCheckResult.Failed("Unable to check for application updates.");
            }

            var manifest = await response.Content.ReadFromJsonAsync<AppUpdateManifest>(cancellationToken: cancellationToken);
            if (manifest == null || !manifest.Enabled)
            {
                return AppUpdateCheckResult.NoUpdate();
            }

            var hasUpdate = manifest.LatestBuild > 0
                ? manifest.LatestBuild > currentBuild
                : CompareVersions(manifest.LatestVersion, AppInfo.Current.VersionString) > 0;
            if (!hasUpdate)
            {
                return AppUpdateCheckResult.NoUpdate();
            }

            var forceByBuild = manifest.MinimumSupportedBuild > 0 && currentBuild < manifest.MinimumSupportedBuild;
            var forceByVersion = manifest.MinimumSupportedBuild <= 0 &&
                                 !string.IsNullOrWhiteSpace(manifest.MinimumSupportedVersion) &&
                                 CompareVersions(AppInfo.Current.VersionString, manifest.MinimumSupportedVersion) < 0;
            var isMandatory = manifest.Mandatory || forceByBuild || forceByVersion;
            return new AppUpdateCheckResult(true, true, isMandatory, manifest, string.Empty);
        }
        catch (HttpRequestException)
        {
            return AppUpdateCheckResult.Failed("Update server is unavailable.");
        }
        catch (TaskCanceledException)
        {
            return AppUpdateCheckResult.Failed("Update check timed out.");
        }
        catch
        {
            return AppUpdateCheckResult.Failed("Unable to check for application updates.");
        }
    }

    public Task<AppUpdateInstallResult> InstallAsync(AppUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        return _installer.InstallAsync(manifest, cancellationToken);
    }

    public Task<AppUpdateInstallResult> InstallAsync(AppUpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        return _installer.InstallAsync(manifest, progress, cancellationToken);
    }

    public Task<bool> HasReadyPackageAsync(AppUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        return _installer.HasReadyPackageAsync(manifest, cancellationToken);
    }

    private static int ParseBuild(string? value)
    {
        return int.TryParse(value, out var build) ? Math.Max(build, 0) : 0;
    }

    private static int CompareVersions(string? left, string? right)
    {
        var leftVersion = NormalizeVersion(left);
        var rightVersion = NormalizeVersion(right);
        return leftVersion.CompareTo(rightVersion);
    }

    private static Version NormalizeVersion(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        var separatorIndex = normalized.IndexOfAny(['-', '+']);
        if (separatorIndex >= 0)
        {
            normalized = normalized[..separatorIndex];
        }

        return Version.TryParse(normalized, out var version) ? version : new Version(0, 0, 0, 0);
    }
}

public sealed class PlatformAppUpdateInstaller
{
    private static readonly HttpClient DownloadHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(20),
        DefaultRequestVersion = System.Net.HttpVersion.Version20,
        DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
    };

    public Task<AppUpdateInstallResult> InstallAsync(AppUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        return InstallAsync(manifest, null, cancellationToken);
    }

    public async Task<AppUpdateInstallResult> InstallAsync(AppUpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            return new AppUpdateInstallResult(false, "Update package URL is not configured.", false);
        }

        var channel = (manifest.Channel ?? string.Empty).Trim().ToLowerInvariant();
        if (channel is "store" or "play" or "msix" || !string.Equals(AppUpdatePlatform.CurrentPlatform, "windows", StringComparison.Ordinal))
        {
            var opened = await Launcher.Default.OpenAsync(manifest.DownloadUrl);
            return opened
                ? new AppUpdateInstallResult(true, "The system update page has been opened.", true)
                : new AppUpdateInstallResult(false, "Unable to open the system update page.", false);
        }

        return await InstallWindowsDirectAsync(manifest, progress, cancellationToken);
    }

    public async Task<bool> HasReadyPackageAsync(AppUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        try
        {
            var cachedPackagePath = ResolveCachedPackagePath(manifest);
            return await IsPackageValidAsync(cachedPackagePath, manifest, cancellationToken);
        }
        catch
        {
            return false;
        }
    }

    private async Task<AppUpdateInstallResult> InstallWindowsDirectAsync(AppUpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        try
        {
            var downloadedPath = await DownloadAndVerifyAsync(manifest, progress, cancellationToken);

            // Installer mode: default is silent. Can be overridden via manifest.InstallArguments.
            var arguments = string.IsNullOrWhiteSpace(manifest.InstallArguments)
                ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS"
                : manifest.InstallArguments;

            var startInfo = new ProcessStartInfo
            {
                FileName = downloadedPath,
                Arguments = arguments,
                UseShellExecute = true
            };

            Process.Start(startInfo);
            return new AppUpdateInstallResult(true, "Installing the update. Mirelin will restart automatically - please don't close this window.", false);
        }
        catch (OperationCanceledException)
        {
            return new AppUpdateInstallResult(false, "Update cancelled.", false);
        }
        catch (Exception ex)
        {
            return new AppUpdateInstallResult(false, $"Unable to start the Windows update: {ex.Message}", false);
        }
    }

    private async Task<string> DownloadAndVerifyAsync(AppUpdateManifest manifest, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var updateDirectory = ResolveUpdateDirectory();
        Directory.CreateDirectory(updateDirectory);

        var fileName = ResolveCachedFileName(manifest);
        var finalPackagePath = Path.Combine(updateDirectory, fileName);
        if (await IsPackageValidAsync(finalPackagePath, manifest, cancellationToken))
        {
            progress?.Report(100);
            return finalPackagePath;
        }

        TryCleanupStaleFiles(updateDirectory, preservedPath: finalPackagePath);
        TryDelete(finalPackagePath);

        var tempPackagePath = Path.Combine(updateDirectory, $"{Guid.NewGuid():N}_{fileName}.part");
        using (var response = await DownloadHttpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var destination = new FileStream(
                tempPackagePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1048576,
                useAsync: true);
            await CopyWithProgressAsync(source, destination, totalBytes, progress, cancellationToken);
        }

        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            var actualHash = await CalculateSha256Async(tempPackagePath, cancellationToken);
            var normalizedExpected = manifest.Sha256.Trim().Replace("-", string.Empty).ToLowerInvariant();
            if (!string.Equals(actualHash, normalizedExpected, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tempPackagePath);
                throw new InvalidOperationException("Downloaded update failed integrity verification.");
            }
        }

        return MoveToFinalPath(tempPackagePath, finalPackagePath);
    }

    private static async Task CopyWithProgressAsync(Stream source, Stream destination, long? totalBytes, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        const int bufferSize = 1024 * 1024;
        var buffer = new byte[bufferSize];
        long totalRead = 0;
        double lastReportedPercent = -1;
        long lastReportedAt = Stopwatch.GetTimestamp();

        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalRead += read;

            if (progress != null && totalBytes.HasValue && totalBytes.Value > 0)
            {
                var percent = Math.Min(100d, (totalRead * 100d) / totalBytes.Value);
                var elapsed = Stopwatch.GetElapsedTime(lastReportedAt);
                if (percent >= 100 || percent - lastReportedPercent >= 1 || elapsed >= TimeSpan.FromMilliseconds(250))
                {
                    progress.Report(percent);
                    lastReportedPercent = percent;
                    lastReportedAt = Stopwatch.GetTimestamp();
                }
            }
        }

        if (progress != null && (!totalBytes.HasValue || totalBytes.Value <= 0))
        {
            progress.Report(100);
        }
    }

    private static string MoveToFinalPath(string tempPath, string finalPath)
    {
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                TryDelete(finalPath);
                File.Move(tempPath, finalPath);
                return finalPath;
            }
            catch (IOException)
            {
                if (attempt < 3)
                {
                    Thread.Sleep(300 * attempt);
                }
            }
        }

        var fallbackPath = Path.Combine(
            Path.GetDirectoryName(finalPath) ?? string.Empty,
            $"{Path.GetFileNameWithoutExtension(finalPath)}_{DateTime.UtcNow:yyyyMMddHHmmss}{Path.GetExtension(finalPath)}");
        File.Move(tempPath, fallbackPath, overwrite: true);
        return fallbackPath;
    }

    private static void TryCleanupStaleFiles(string updateDirectory, string? preservedPath = null)
    {
        try
        {
            var staleThreshold = DateTime.UtcNow.AddDays(-1);
            foreach (var file in Directory.EnumerateFiles(updateDirectory))
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(preservedPath) &&
                        string.Equals(Path.GetFullPath(file), Path.GetFullPath(preservedPath), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (File.GetLastWriteTimeUtc(file) < staleThreshold)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Ignore cleanup failures.
                }
            }
        }
        catch
        {
            // Ignore cleanup failures.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }

    private static async Task<string> CalculateSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task<bool> IsPackageValidAsync(string packagePath, AppUpdateManifest manifest, CancellationToken cancellationToken)
    {
        if (!File.Exists(packagePath) || new FileInfo(packagePath).Length <= 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            return true;
        }

        var actualHash = await CalculateSha256Async(packagePath, cancellationToken);
        var normalizedExpected = manifest.Sha256.Trim().Replace("-", string.Empty).ToLowerInvariant();
        return string.Equals(actualHash, normalizedExpected, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveUpdateDirectory()
    {
        return Path.Combine(FileSystem.AppDataDirectory, "Mirelin", "Updates");
    }

    private static string ResolveCachedPackagePath(AppUpdateManifest manifest)
    {
        var updateDirectory = ResolveUpdateDirectory();
        var fileName = ResolveCachedFileName(manifest);
        return Path.Combine(updateDirectory, fileName);
    }

    private static string ResolveCachedFileName(AppUpdateManifest manifest)
    {
        // Keep a stable file name for the same manifest/version to avoid creating
        // a new installer file on every retry/update check.
        var fileName = ResolveFileName(manifest);
        var identity = BuildManifestIdentity(manifest);
        var extension = Path.GetExtension(fileName);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        return $"{baseName}-{identity[..12]}{extension}";
    }

    private static string BuildManifestIdentity(AppUpdateManifest manifest)
    {
        var material = string.Join('|',
            manifest.LatestBuild,
            manifest.LatestVersion?.Trim(),
            manifest.DownloadUrl?.Trim(),
            manifest.Sha256?.Trim(),
            manifest.FileName?.Trim());

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string ResolveFileName(AppUpdateManifest manifest)
    {
        var fileName = manifest.FileName;
        if (string.IsNullOrWhiteSpace(fileName) && Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri))
        {
            fileName = Path.GetFileName(uri.LocalPath);
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = "MirelinSetup.exe";
        }

        return string.Concat(fileName.Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x));
    }
}
