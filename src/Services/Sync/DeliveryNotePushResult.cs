/*
 * Carries the outcome of one push run for pending Delivery Notes. Callers create it only through
 * the Ok and Fail factories, and its init-only properties cannot change after creation.
 */
namespace Mirelin.Maui.Services.Sync
{
    public sealed class DeliveryNotePushResult
    {
        public bool Success { get; init; }

        public int PushedCount { get; init; }

        public int NeedsReviewCount { get; init; }

        public string Message { get; init; } = string.Empty;

        public static DeliveryNotePushResult Ok(
            int pushed,
            int needsReview)
        {
            return new DeliveryNotePushResult
            {
                Success = true,
                PushedCount = pushed,
                NeedsReviewCount = needsReview,
                Message =
                    "Pending Delivery Notes processed successfully."
            };
        }

        /// <summary>
        /// The counts default to zero. A run that stops partway can still report how many items it
        /// pushed or flagged before it failed.
        /// </summary>
        public static DeliveryNotePushResult Fail(
            string message,
            int pushed = 0,
            int needsReview = 0)
        {
            return new DeliveryNotePushResult
            {
                Success = false,
                Message = message,
                PushedCount = pushed,
                NeedsReviewCount = needsReview
            };
        }
    }
}
