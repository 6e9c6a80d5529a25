/*
 * Outcome of one customer push run: whether it finished, a user-facing message, and counts of
 * entries acknowledged and entries moved to NeedsReview.
 */
namespace Mirelin.Maui.Services.Sync;

public sealed class CustomerPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static CustomerPushResult Ok(int pushed, int needsReview)
        => new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending Customers processed successfully."
        };

    /// <summary>
    /// Counts default to zero; the push service passes the totals it had reached when the run
    /// stopped early.
    /// </summary>
    public static CustomerPushResult Fail(string message, int pushed = 0, int needsReview = 0)
        => new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
}
