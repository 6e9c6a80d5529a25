namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Outcome of a retry or discard; Message is shown to the user either way.
/// </summary>
public sealed class ConflictResolutionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static ConflictResolutionResult Ok(string message) => new() { Success = true, Message = message };

    public static ConflictResolutionResult Fail(string message) => new() { Success = false, Message = message };
}
