namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Outcome of one Category push run. Counts are given on failure too, so partial progress is still
/// reported.
/// </summary>
public sealed class CategoryPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static CategoryPushResult Ok(int pushed, int needsReview)
        => new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending Categories processed successfully."
        };

    public static CategoryPushResult Fail(string message, int pushed = 0, int needsReview = 0)
        => new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
}
