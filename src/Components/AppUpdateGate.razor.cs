/*
 * Checks once after the first render for an app update and, if one is available, shows a gate that
 * may install it. OnAfterRenderAsync fills the shared fields from the check result. InstallAsync
 * drives the install and reports progress. Dismiss hides the gate unless the update is mandatory
 * or an install is running.
 */
using Microsoft.AspNetCore.Components;
using Mirelin.Maui.Models.Update;
using Mirelin.Maui.Services.Update;

namespace Mirelin.Maui.Components;

public partial class AppUpdateGate
{
    [Inject]
    private AppUpdateService AppUpdateService { get; set; } = default!;

    private AppUpdateManifest? _manifest;
    private bool _visible;
    private bool _mandatory;
    private bool _installing;
    private bool _installFailed;
    private string _installMessage = string.Empty;
    /// <summary>
    /// Stays null until the installer reports progress, so ProgressLabel shows the preparing text
    /// and ProgressBarWidth gives a zero-width bar.
    /// </summary>
    private double? _downloadPercent;

    private string InstallAlertClass => _installFailed ? "alert-warning" : "alert-info";

    private string CurrentVersionLabel =>
        $"{AppInfo.Current.VersionString} (Build {AppInfo.Current.BuildString})";

    private string ProgressLabel =>
            _downloadPercent is null ? "Preparing update..." :
            _downloadPercent >= 100 ? "Finishing up..." :
            "Downloading update...";

    private double ProgressBarWidth => _downloadPercent ?? 0;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The check runs only on the first render, so re-renders do not repeat it.
        if (!firstRender)
            return;

        try
        {
            // Let the main UI draw first. Do not block the employee from opening the page.
            await Task.Delay(250);

            // The check token is cancelled after 12 seconds; any exception this raises ends in the
            // catch below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var result = await AppUpdateService.CheckAsync(timeout.Token);
            if (!result.Success || !result.UpdateAvailable || result.Manifest is null)
                return;

            _manifest = result.Manifest;
            _mandatory = result.IsMandatory;
            _visible = true;
            await InvokeAsync(StateHasChanged);

            var hasReadyPackage = await AppUpdateService.HasReadyPackageAsync(_manifest);
            // Installs without a click when the manifest asks for auto-install or the service
            // reports a ready package.
            if (_manifest.AutoInstall || hasReadyPackage)
            {
                await InstallAsync();
                await InvokeAsync(StateHasChanged);
            }
        }
        catch
        {
            // No-op: app update should never crash employee login/POS.
        }
    }

    private async Task InstallAsync()
    {
        // Blocks a second install that would run at the same time, such as a button press during
        // an automatic install.
        if (_installing || _manifest is null)
            return;

        _installing = true;
        _installFailed = false;
        _installMessage = string.Empty;
        _downloadPercent = null;

        var progress = new Progress<double>(percent =>
        {
            _downloadPercent = percent;
            // The progress callback may run outside the render context, so the re-render goes
            // through InvokeAsync without being awaited.
            _ = InvokeAsync(StateHasChanged);
        });

        try
        {
            var result = await AppUpdateService.InstallAsync(_manifest, progress);
            _installFailed = !result.Success;
            _installMessage = result.Message;

            // A successful optional update that needs user action hides the gate; a mandatory gate
            // stays shown.
            if (result.Success && !_mandatory && result.UserActionRequired)
                _visible = false;
        }
        finally
        {
            _installing = false;
        }
    }

    private void Dismiss()
    {
        if (_mandatory || _installing)
            return;

        _visible = false;
    }
}
