namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Server figures for one purchase bill of the supplier, matched to the local purchase by its
/// server PurchaseId.
/// </summary>
public sealed class SupplierAccountPullBill
{
    public int PurchaseId { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
}
