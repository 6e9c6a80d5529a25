namespace Mirelin.Maui.Models.Pos;

/// <summary>
/// One of the latest sales listed at the point of sale. ServerId is null until uploaded.
/// </summary>
public sealed class PosRecentSaleModel
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime SaleDate { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string StoreName { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public string Status { get; set; } = string.Empty;
    public string PaymentStatus { get; set; } = string.Empty;
}
