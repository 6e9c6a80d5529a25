/*
 * Carries one sale line's values into the queue, using the same field types as the matching fields
 * of SaleEditLineModel.
 */
namespace Mirelin.Maui.Models.Sale;

/// <summary>
/// Queued copy of one sale line, sent inside SalePendingPayload.Details.
/// </summary>
public sealed class SalePendingDetailPayload
{
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    public decimal? PurchasePrice { get; set; }
    public decimal NetUnitPrice { get; set; }
    /// <summary>
    /// Decimal, so fractional quantities pass through unchanged.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// May stay null, as on SaleEditLineModel.
    /// </summary>
    public decimal? BonusUnitPrice { get; set; }
    public decimal? BonusSubtotal { get; set; }
}
