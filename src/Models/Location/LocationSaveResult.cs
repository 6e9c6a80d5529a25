/*
 * Outcome objects for saving and deleting a location. Init-only properties fix each result once it
 * is built, and the Ok and Fail factories fill only the fields each outcome uses.
 */
namespace Mirelin.Maui.Models.Location;

public sealed class LocationSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ServerId { get; init; }

    /// <summary>
    /// Message stays empty on success; only the new server id is carried.
    /// </summary>
    public static LocationSaveResult Ok(int serverId) =>
        new() { Success = true, ServerId = serverId };

    /// <summary>
    /// ServerId stays 0 on failure, so callers should check Success rather than the id.
    /// </summary>
    public static LocationSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class LocationDeleteResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static LocationDeleteResult Ok() =>
        new() { Success = true };

    public static LocationDeleteResult Fail(string message) =>
        new() { Success = false, Message = message };
}
