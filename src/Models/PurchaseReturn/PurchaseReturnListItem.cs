namespace Mirelin.Maui.Models.PurchaseReturn;

/// <summary>
/// One row of the purchase return list; ServerId is null while the return exists only on this
/// device.
/// </summary>
public sealed class PurchaseReturnListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime ReturnDate { get; set; }
    public string AddedByName { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierPhone { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public decimal RefundedAmount { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
}
