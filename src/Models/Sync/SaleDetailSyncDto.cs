namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Single sale detail line as shipped by the API on a sale pull or detail snapshot.
/// </summary>
public sealed class SaleDetailSyncDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? SerialNo { get; set; }
    /// <summary>
    /// Nullable, so a missing purchase price stays distinct from a price of zero.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
    /// <summary>
    /// Bonus fields are nullable; null means no bonus data, not a zero bonus.
    /// </summary>
    public decimal? BonusUnitPrice { get; set; }
    public decimal? BonusSubtotal { get; set; }
}
