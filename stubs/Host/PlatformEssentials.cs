// Stand-in for the Windows platform parts of MAUI Essentials. On plain net10.0 the package's own
// implementations throw "not implemented in reference assembly"; this gives them working parts
// kept in plain files under one data folder (MIRELIN_DATA_DIR).
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Mirelin.Host;

public static class PlatformEssentials
{
    /// <summary>
    /// The setters are internal to Essentials, so they are reached by reflection.
    /// </summary>
    public static void Install(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataDirectory, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new FileSecureStorage(Path.Combine(dataDirectory, "securestorage.json")));
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        Set(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Set(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Set(typeof(Share), "SetDefault", new HostShare(Path.Combine(dataDirectory, "Shared")));
        Set(typeof(Launcher), "SetDefault", new HostLauncher());
    }

    public static string DefaultDataDirectory() =>
        Environment.GetEnvironmentVariable("MIRELIN_DATA_DIR") is { Length: > 0 } folder
            ? Path.GetFullPath(folder)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirelin.Maui");

    private static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [implementation]);
}

/// <summary>
/// A JSON object of string values, written whole on every change.
/// </summary>
internal class JsonFileStore(string path)
{
    private readonly object _gate = new();

    protected Dictionary<string, string> Read()
    {
        lock (_gate)
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
    }

    protected void Update(Action<Dictionary<string, string>> change)
    {
        lock (_gate)
        {
            var values = Read();
            change(values);
            // Written beside and moved over, so a process ended mid-write leaves the old file whole.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(values));
            File.Move(path + ".tmp", path, true);
        }
    }
}

internal sealed class FilePreferences(string path) : JsonFileStore(path), IPreferences
{
    private static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null) => Read().ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName = null) => Update(x => x.Remove(Key(key, sharedName)));

    public void Clear(string? sharedName = null) =>
        Update(x =>
        {
            foreach (var key in x.Keys.Where(k => string.IsNullOrEmpty(sharedName) ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                x.Remove(key);
        });

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Update(x => x[Key(key, sharedName)] = value switch
        {
            DateTime date => date.ToBinary().ToString(CultureInfo.InvariantCulture),
            DateTimeOffset offset => offset.ToString("O", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        if (!Read().TryGetValue(Key(key, sharedName), out var text))
            return defaultValue;

        object value = typeof(T) == typeof(DateTime) ? DateTime.FromBinary(long.Parse(text, CultureInfo.InvariantCulture))
            : typeof(T) == typeof(DateTimeOffset) ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture)
            : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        return (T)value;
    }
}

/// <summary>
/// Windows keeps these encrypted for the user; here the file is only readable by its owner.
/// </summary>
internal sealed class FileSecureStorage(string path) : JsonFileStore(path), ISecureStorage
{
    public Task<string?> GetAsync(string key) => Task.FromResult(Read().TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value)
    {
        Update(x => x[key] = value);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var removed = false;
        Update(x => removed = x.Remove(key));
        return removed;
    }

    public void RemoveAll() => Update(x => x.Clear());
}

/// <summary>
/// As on Windows, the cache folder lies beside the app data folder, not inside it.
/// </summary>
internal sealed class HostFileSystem(string root) : IFileSystem
{
    public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "LocalCache")).FullName;

    public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(root, "LocalState")).FullName;

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>
/// Version and build come from the app assembly's version (major.minor.build.revision: the
/// revision is the build number).
/// </summary>
internal sealed class HostAppInfo : IAppInfo
{
    private static readonly Version AssemblyVersion = typeof(Mirelin.Maui.Data.LocalDatabase).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public string PackageName => "Mirelin.Maui";

    public string Name => "Mirelin";

    public string VersionString => AssemblyVersion.ToString(3);

    public Version Version => AssemblyVersion;

    public string BuildString => Math.Max(AssemblyVersion.Revision, 0).ToString(CultureInfo.InvariantCulture);

    public void ShowSettingsUI()
    {
    }

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Host";

    public string Manufacturer => string.Empty;

    public string Name => Environment.MachineName;

    public string VersionString => Environment.OSVersion.Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.WinUI;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>
/// Internet unless MIRELIN_OFFLINE=1.
/// </summary>
internal sealed class HostConnectivity : IConnectivity
{
    private static bool Offline => Environment.GetEnvironmentVariable("MIRELIN_OFFLINE") == "1";

    public IEnumerable<ConnectionProfile> ConnectionProfiles => Offline ? [] : [ConnectionProfile.Ethernet];

    public NetworkAccess NetworkAccess => Offline ? NetworkAccess.None : NetworkAccess.Internet;

    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged
    {
        add { }
        remove { }
    }
}

/// <summary>
/// The Windows share sheet hands the file to another app; here it is copied to a Shared folder
/// and its path printed.
/// </summary>
internal sealed class HostShare(string folder) : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"Share: {request.Title}: {request.Text ?? request.Uri}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request) => RequestAsync(new ShareMultipleFilesRequest(request.Title, [request.File!]));

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in request.Files ?? [])
        {
            var target = Path.Combine(folder, Path.GetFileName(file.FullPath));
            File.Copy(file.FullPath, target, true);
            Console.WriteLine($"Share: {request.Title}: {target}");
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// Windows opens the address in the default browser; here it is printed for the user to open.
/// </summary>
internal sealed class HostLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"Open: {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine($"Open: {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
