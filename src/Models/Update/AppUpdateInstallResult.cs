namespace Mirelin.Maui.Models.Update;

/// <summary>
/// UserActionRequired is true when the system update page was opened and the user finishes the
/// update there.
/// </summary>
public sealed record AppUpdateInstallResult(bool Success, string Message, bool UserActionRequired);
