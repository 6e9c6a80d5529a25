/*
 * Carries one page of an incremental location pull: changed stores and warehouses as full records,
 * removed ones as bare ids, and the lists of locations the user may see. Stores and warehouses
 * carry the same contact and audit fields and differ only in the name property.
 */
namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of stores and warehouses. StoreIds and WarehouseIds are the complete lists the user
/// may see, sent on every page; local rows outside them are removed.
/// </summary>
public sealed class LocationSyncResponse : IncrementalSyncPage
{
    public List<StoreLocationSyncItem> Stores { get; set; } = [];
    public List<WarehouseLocationSyncItem> Warehouses { get; set; } = [];
    public List<int> DeletedStoreIds { get; set; } = [];
    public List<int> DeletedWarehouseIds { get; set; } = [];
    public List<int> StoreIds { get; set; } = [];
    public List<int> WarehouseIds { get; set; } = [];
}

public sealed class StoreLocationSyncItem
{
    public int Id { get; set; }
    /// <summary>
    /// Named StoreName here but Name on WarehouseLocationSyncItem, so code that maps both cannot
    /// read one shared property name.
    /// </summary>
    public string StoreName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    /// <summary>
    /// Server change version of this store row, kept as a long rather than a DateTime.
    /// </summary>
    public long ChangedTicks { get; set; }
}

public sealed class WarehouseLocationSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}
