/*
 * Carries the outcome of one warehouse push run: whether the run finished, a message when it
 * failed, and how many queue items were pushed or sent to review before it ended.
 */
namespace Mirelin.Maui.Services.Sync;

public sealed class WarehousePushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static WarehousePushResult Ok(
        int pushedCount,
        int needsReviewCount)
    {
        return new WarehousePushResult
        {
            Success = true,
            PushedCount = pushedCount,
            NeedsReviewCount = needsReviewCount
        };
    }

    /// <summary>
    /// The counts default to zero, so a caller that stops partway can still pass the tallies it
    /// gathered so far.
    /// </summary>
    public static WarehousePushResult Fail(
        string message,
        int pushedCount = 0,
        int needsReviewCount = 0)
    {
        return new WarehousePushResult
        {
            Success = false,
            Message = message,
            PushedCount = pushedCount,
            NeedsReviewCount = needsReviewCount
        };
    }
}
