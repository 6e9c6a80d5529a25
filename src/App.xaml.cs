/*
 * Picks one of three startup paths from the command-line arguments: uninstall cleanup, headless
 * auto-sync, or the normal main window. Before components initialize, non-cleanup launches point
 * the WebView2 user-data folder at a directory under app data. A cleanup launch clears preferences
 * and secure storage, writes a manifest of full directory paths chosen by mode, then exits the
 * process. An auto-sync launch opens an off-screen window, runs one pass of the
 * dependency-injected AutoSyncService and quits. A normal launch schedules auto-sync through the
 * Windows scheduler and shows MainPage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui
{
    public partial class App : Application
    {
        /// <summary>
        /// Flags match only when a whole argument equals them, ignoring case.
        /// </summary>
        private const string AutoSyncArgument = "--auto-sync";
        private const string UninstallCleanupArgument = "--uninstall-cleanup";
        /// <summary>
        /// Prefix arguments carry a value after the prefix; "--cleanup-mode=all" yields "all"
        /// through GetCommandLineValue.
        /// </summary>
        private const string CleanupModeArgumentPrefix = "--cleanup-mode=";
        private const string CleanupManifestArgumentPrefix = "--cleanup-manifest=";
        private const string CleanupModeDatabase = "database";
        private const string CleanupModeAll = "all";

        public App()
        {
            // Cleanup runs skip this so they do not create a WebView2 folder under app data.
            if (!IsUninstallCleanupLaunch())
            {
                var webViewDataFolder = Path.Combine(FileSystem.AppDataDirectory, "WebView2");
                Directory.CreateDirectory(webViewDataFolder);
                // Set before InitializeComponent so that any WebView2 created afterwards reads
                // this folder.
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webViewDataFolder);
            }

            InitializeComponent();
        }

        protected override Window CreateWindow(IActivationState activationState)
        {
            // Cleanup wins when both flags are present.
            if (IsUninstallCleanupLaunch())
            {
                return CreateUninstallCleanupWindow();
            }

            if (IsHeadlessAutoSyncLaunch())
            {
                return CreateHeadlessAutoSyncWindow();
            }

            // Only interactive launches reach this, so headless and cleanup runs never schedule a
            // sync.
            Platforms.Windows.AutoSyncScheduler.Schedule();
            return new Window(new MainPage()) { Title = "Dravovo POS" };
        }

        private static bool IsHeadlessAutoSyncLaunch()
        {
            return Environment.GetCommandLineArgs()
                .Any(arg => string.Equals(arg, AutoSyncArgument, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsUninstallCleanupLaunch()
        {
            return Environment.GetCommandLineArgs()
                .Any(arg => string.Equals(arg, UninstallCleanupArgument, StringComparison.OrdinalIgnoreCase));
        }

        private Window CreateUninstallCleanupWindow()
        {
            // The 1x1 window at -32000 stays off-screen, yet it still raises Created, which drives
            // the cleanup.
            var window = new Window(new ContentPage())
            {
                Title = "Dravovo POS",
                Width = 1,
                Height = 1,
                X = -32000,
                Y = -32000
            };

            window.Created += (_, _) =>
            {
                try
                {
                    // Exceptions are swallowed, so Exit(0) runs and the exit code is 0 even when
                    // preparation fails.
                    PrepareUninstallCleanupManifest();
                }
                catch
                {
                }
                finally
                {
                    Environment.Exit(0);
                }
            };

            return window;
        }

        private static void PrepareUninstallCleanupManifest()
        {
            var args = Environment.GetCommandLineArgs();
            var mode = GetCommandLineValue(args, CleanupModeArgumentPrefix);
            var manifestPath = GetCommandLineValue(args, CleanupManifestArgumentPrefix);

            // A missing mode or path writes no manifest file at all.
            if (string.IsNullOrWhiteSpace(mode) || string.IsNullOrWhiteSpace(manifestPath))
            {
                return;
            }

            if (!string.Equals(mode, CleanupModeAll, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mode, CleanupModeDatabase, StringComparison.OrdinalIgnoreCase))
            {
                // An unrecognised mode also writes no manifest.
                return;
            }

            var targets = new List<string>();

            try
            {
                var appDataDirectory = FileSystem.AppDataDirectory;
                var cacheDirectory = FileSystem.CacheDirectory;

                if (string.Equals(mode, CleanupModeAll, StringComparison.OrdinalIgnoreCase))
                {
                    ClearSavedDeviceState();
                    AddCleanupTarget(targets, appDataDirectory);

                    // A cache directory inside app data is skipped because the app data target
                    // already contains it. For example, "C:\Data\Cache" under "C:\Data" is left
                    // out.
                    if (!IsSamePathOrChildOf(cacheDirectory, appDataDirectory))
                    {
                        AddCleanupTarget(targets, cacheDirectory);
                    }
                }
                else
                {
                    // "database" mode clears saved settings too but lists only the LocalData and
                    // Backups folders under Mirelin.
                    ClearSavedDeviceState();
                    var appFolder = Path.Combine(appDataDirectory, "Mirelin");
                    AddCleanupTarget(targets, Path.Combine(appFolder, "LocalData"));
                    AddCleanupTarget(targets, Path.Combine(appFolder, "Backups"));
                }
            }
            catch
            {
            }

            // If the try above throws partway, the targets collected so far are still written,
            // possibly none.
            var manifestDirectory = Path.GetDirectoryName(manifestPath);
            if (!string.IsNullOrWhiteSpace(manifestDirectory))
            {
                Directory.CreateDirectory(manifestDirectory);
            }

            // Writes one path per line, and an empty list gives an empty file. Failures here reach
            // the catch in the Created handler.
            File.WriteAllLines(manifestPath, targets);
        }

        private static void ClearSavedDeviceState()
        {
            // Each store is cleared in its own try, so a failure in Preferences does not stop
            // SecureStorage removal.
            try
            {
                Preferences.Default.Clear();
            }
            catch
            {
            }

            try
            {
                SecureStorage.Default.RemoveAll();
            }
            catch
            {
            }
        }

        private static string GetCommandLineValue(IEnumerable<string> args, string prefix)
        {
            // The first matching argument wins, and later duplicates are ignored.
            var argument = args.FirstOrDefault(arg => arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(argument))
            {
                return string.Empty;
            }

            // Strips surrounding whitespace and then quotes at both ends, so a value of
            // "\"C:\x\m.txt\"" becomes C:\x\m.txt.
            return argument.Substring(prefix.Length).Trim().Trim('"');
        }

        private static void AddCleanupTarget(ICollection<string> targets, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var fullPath = Path.GetFullPath(path);
            // Never lists a root: "C:\" equals its own root and is dropped.
            if (string.Equals(fullPath, Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Duplicates are compared case-insensitively against already-normalized full paths.
            if (targets.Any(existing => string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            targets.Add(fullPath);
        }

        private static bool IsSamePathOrChildOf(string candidatePath, string parentPath)
        {
            if (string.IsNullOrWhiteSpace(candidatePath) || string.IsNullOrWhiteSpace(parentPath))
            {
                return false;
            }

            // Trailing separators are trimmed so "C:\A\" and "C:\A" compare equal.
            var normalizedCandidate = Path.GetFullPath(candidatePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedParent = Path.GetFullPath(parentPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (string.Equals(normalizedCandidate, normalizedParent, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The appended separator prevents prefix false positives: "C:\AppData2" is not treated
            // as a child of "C:\AppData".
            return normalizedCandidate.StartsWith(normalizedParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private Window CreateHeadlessAutoSyncWindow()
        {
            var window = new Window(new ContentPage())
            {
                Title = "Dravovo POS",
                Width = 1,
                Height = 1,
                X = -32000,
                Y = -32000
            };

            // Quit in finally runs after the sync finishes or throws.
            window.Created += async (_, _) =>
            {
                try
                {
                    // With no service provider, no sync runs, but the app still quits.
                    var services = IPlatformApplication.Current?.Services;
                    if (services != null)
                    {
                        // The default token means this single pass is never cancelled.
                        await services.GetRequiredService<AutoSyncService>().TryAutoSyncOnceAsync(default);
                    }
                }
                catch
                {
                }
                finally
                {
                    Application.Current?.Quit();
                }
            };

            return window;
        }
    }
}
