/*
 * Reports the outcome of a Delivery Note pull. Ok records how many notes and detail snapshots
 * arrived and picks a message that says whether pending local changes left some notes untouched.
 */
namespace Mirelin.Maui.Services.Sync
{
    public sealed class DeliveryNoteSyncResult
    {
        public bool Success { get; init; }
        public int DeliveryNoteCount { get; init; }
        public int DetailSnapshotCount { get; init; }
        public bool ProtectedDeliveryNoteSkipped { get; init; }
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// skipped defaults to false. DeliveryNoteSyncService.PullAsync never passes it, so its
        /// results always carry the plain success message.
        /// </summary>
        public static DeliveryNoteSyncResult Ok(int c, int d, bool skipped = false) =>
            new()
            {
                Success = true,
                DeliveryNoteCount = c,
                DetailSnapshotCount = d,
                ProtectedDeliveryNoteSkipped = skipped,
                Message = skipped
                    ? "Delivery Notes synchronized. Pending local changes were preserved."
                    : "Delivery Notes synchronized successfully."
            };

        public static DeliveryNoteSyncResult Fail(string m) =>
            new() { Success = false, Message = m };
    }
}
