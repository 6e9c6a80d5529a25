namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// The payment fields are nullable; a null means the reply carries no value for that field.
/// </summary>
public sealed class PurchasePushResponse
{
    /// <summary>
    /// Applied, AlreadyApplied or NeedsReview; Message says why when the server wants a review.
    /// </summary>
    public string? FinalStatus { get; set; }
    public string? Message { get; set; }
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
    public decimal? PaidAmount { get; set; }
    public decimal? Balance { get; set; }
    public string? PaymentStatus { get; set; }
}
