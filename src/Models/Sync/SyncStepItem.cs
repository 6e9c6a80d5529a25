/*
 * Display row for one sync step. Title, detail and icon are fixed at construction; State and
 * Result change as the step runs.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class SyncStepItem
{
    public SyncStepItem(string title, string detail, string icon)
    {
        Title = title;
        Detail = detail;
        Icon = icon;
    }

    public string Title { get; }

    public string Detail { get; }

    public string Icon { get; }

    /// <summary>
    /// Starts as "pending" with an empty Result.
    /// </summary>
    public string State { get; set; } = "pending";

    public string Result { get; set; } = string.Empty;
}
