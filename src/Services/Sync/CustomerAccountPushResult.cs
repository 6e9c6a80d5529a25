/*
 * Carries the outcome of one customer-account push run: a success flag, an optional failure
 * message, and counts of acknowledged and review-flagged queue items.
 */
namespace Mirelin.Maui.Services.Sync;

public sealed class CustomerAccountPushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static CustomerAccountPushResult Ok(int pushed, int needsReview)
    {
        return new CustomerAccountPushResult
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
    }

    /// <summary>
    /// Failures can still report partial counts, since a run may stop after some items were already
    /// pushed or flagged.
    /// </summary>
    public static CustomerAccountPushResult Fail(string message, int pushed = 0, int needsReview = 0)
    {
        return new CustomerAccountPushResult
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
    }
}
