namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of reference data: categories, brands, units and expense categories, with the ids
/// deleted on the server. DefaultSetting is null when the page carries no settings;
/// DefaultSettingSnapshotComplete on a full snapshot means the server has none.
/// </summary>
public sealed class ReferenceSyncResponse : IncrementalSyncPage
{
    public List<CategoryReferenceSyncItem> Categories { get; set; } = [];
    public List<BrandReferenceSyncItem> Brands { get; set; } = [];
    public List<UnitReferenceSyncItem> Units { get; set; } = [];
    public List<ExpenseCategoryReferenceSyncItem> ExpenseCategories { get; set; } = [];
    public List<int> DeletedCategoryIds { get; set; } = [];
    public List<int> DeletedBrandIds { get; set; } = [];
    public List<int> DeletedUnitIds { get; set; } = [];
    public List<int> DeletedExpenseCategoryIds { get; set; } = [];
    public DefaultSettingSyncItem? DefaultSetting { get; set; }
    public bool DefaultSettingSnapshotComplete { get; set; }
}
