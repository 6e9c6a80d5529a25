/*
 * Carries the outcome of one push run for pending Expense Categories, as returned by
 * ExpenseCategoryPushService.PushPendingAsync. Ok reports a completed run, and an empty queue
 * gives Ok(0, 0). Fail reports a run that stopped early, with the counts reached so far.
 */
namespace Mirelin.Maui.Services.Sync
{
    public sealed class ExpenseCategoryPushResult
    {
        public bool Success { get; init; }

        public int PushedCount { get; init; }

        public int NeedsReviewCount { get; init; }

        public string Message { get; init; } = string.Empty;

        public static ExpenseCategoryPushResult Ok(
            int pushed,
            int needsReview)
        {
            return new ExpenseCategoryPushResult
            {
                Success = true,
                PushedCount = pushed,
                NeedsReviewCount = needsReview,
                Message =
                    "Pending Expense Categories processed successfully."
            };
        }

        /// <summary>
        /// The counts default to zero for failures that happen before any item is processed, such
        /// as a missing session.
        /// </summary>
        public static ExpenseCategoryPushResult Fail(
            string message,
            int pushed = 0,
            int needsReview = 0)
        {
            return new ExpenseCategoryPushResult
            {
                Success = false,
                Message = message,
                PushedCount = pushed,
                NeedsReviewCount = needsReview
            };
        }
    }
}
