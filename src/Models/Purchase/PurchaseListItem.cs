namespace Mirelin.Maui.Models.Purchase;

/// <summary>
/// One row of the purchase list; ServerId is null while the purchase exists only on this device.
/// </summary>
public sealed class PurchaseListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public DateTime OrderDate { get; set; }
    public string AddedByName { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public string SupplierPhone { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal TotalCost { get; set; }
    public decimal PaidAmount { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
}
