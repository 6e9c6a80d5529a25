namespace Mirelin.Maui.Services.Core;

/// <summary>
/// Status values of a sync queue item.
/// </summary>
public static class PendingOperationStatus
{
    public const string Synced = "Synced";
}
