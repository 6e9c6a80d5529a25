namespace Mirelin.Maui.Models.Supplier;

/// <summary>
/// One purchase bill of a supplier for the account screen; PurchaseId is 0 while the purchase exists
/// only on this device.
/// </summary>
public sealed class SupplierBillRow
{
    public int PurchaseId { get; set; }
    public string ReferenceNo { get; set; } = string.Empty;
    public DateTime PurchaseDate { get; set; }
    public string BuyerName { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
}
