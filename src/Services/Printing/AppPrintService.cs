/*
 * Prints the current page through the browser's print call via JS interop.
 */
using Microsoft.JSInterop;

namespace Mirelin.Maui.Services.Printing;

public sealed class AppPrintService
{
    /// <summary>
    /// This is false only on Android.
    /// </summary>
    public bool ShouldNavigateAfterPrint =>
        !OperatingSystem.IsAndroid();

    public async Task PrintAsync(
        IJSRuntime js,
        string jobName = "Mirelin")
    {
        await js.InvokeVoidAsync("window.print");
    }
}
