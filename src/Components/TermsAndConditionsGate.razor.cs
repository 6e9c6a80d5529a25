/*
 * Decides once, at initialization, whether the terms overlay shows, based on whether this device
 * has accepted the current terms version; Accept records acceptance and hides it, and Decline
 * quits the app.
 */
using Microsoft.AspNetCore.Components;
namespace Mirelin.Maui.Components;
public partial class TermsAndConditionsGate : ComponentBase
{
    private bool _visible;

    protected override void OnInitialized()
    {
        _visible = !Services.Auth.TermsDeviceSettings.HasAcceptedCurrentVersion;
    }

    private void Accept()
    {
        Services.Auth.TermsDeviceSettings.AcceptCurrentVersion();

        _visible = false;
    }

    private void Decline()
    {
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }
}
