namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of the purchase reference pull: suppliers with their server balance, payment methods
/// and bank accounts, and the ids the server deleted.
/// </summary>
public sealed class PurchaseReferenceSyncResponse : IncrementalSyncPage
{
    public List<PurchaseSupplierSyncItem> Suppliers { get; set; } = [];
    public List<PurchasePaymentMethodSyncItem> PaymentMethods { get; set; } = [];
    public List<PurchaseBankAccountSyncItem> BankAccounts { get; set; } = [];
    public List<int> DeletedSupplierIds { get; set; } = [];
    public List<int> DeletedPaymentMethodIds { get; set; } = [];
    public List<int> DeletedBankAccountIds { get; set; } = [];
}

/// <summary>
/// A supplier as the server reports it; Balance is the server's balance, without local changes.
/// </summary>
public sealed class PurchaseSupplierSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string AccountNo { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Balance { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class PurchaseBankAccountSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? BranchName { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string AccountHolderName { get; set; } = string.Empty;
    public int CurrencyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
