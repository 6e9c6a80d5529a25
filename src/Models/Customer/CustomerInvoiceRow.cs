namespace Mirelin.Maui.Models.Customer;

/// <summary>
/// One sale in the customer's invoice list. SaleId is the server sale id, 0 for a sale not yet
/// synced.
/// </summary>
public sealed class CustomerInvoiceRow
{
    public int SaleId { get; set; }
    public string ReferenceNo { get; set; } = string.Empty;
    public DateTime SaleDate { get; set; }
    public string SalespersonName { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public string Status { get; set; } = string.Empty;
}
