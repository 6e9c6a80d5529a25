/*
 * Bundles one purchase edit model with the supplier, warehouse, payment-method and bank-account
 * lists. Each list starts empty rather than null.
 */
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Models.Purchase;

public sealed class PurchaseFormData
{
    public PurchaseEditModel Model { get; set; } = new();
    public List<LocalSupplier> Suppliers { get; set; } = new();
    public List<LocalWarehouse> Warehouses { get; set; } = new();
    public List<LocalPaymentMethod> PaymentMethods { get; set; } = new();
    public List<LocalBankAccount> BankAccounts { get; set; } = new();
}
