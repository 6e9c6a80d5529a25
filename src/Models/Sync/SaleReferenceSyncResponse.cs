namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of the sale reference pull: customers with their server balance, and the per-category
/// sale rules.
/// </summary>
public sealed class SaleReferenceSyncResponse : IncrementalSyncPage
{
    public List<SaleReferenceCustomerDto> Customers { get; set; } = new();
    public List<SaleReferenceCategoryRuleDto> CategoryRules { get; set; } = new();
    public List<int> DeletedCustomerIds { get; set; } = new();
    public List<int> DeletedCategoryRuleIds { get; set; } = new();
}

/// <summary>
/// Customer record of the sale reference pull. Balance is the server balance; the local pending
/// changes are kept apart.
/// </summary>
public sealed class SaleReferenceCustomerDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? IDNumber { get; set; }
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    public DateTime? DOB { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public decimal BonusBalance { get; set; }
    public decimal Balance { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}
