namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// One page of stock balances. StoreIds and WarehouseIds are the complete lists of locations the
/// user may see, sent on every page so the device can check its own lists against them.
/// </summary>
public sealed class StockSyncResponse : IncrementalSyncPage
{
    public List<StockBalanceSyncItem> Balances { get; set; } = [];
    public List<int> StoreIds { get; set; } = [];
    public List<int> WarehouseIds { get; set; } = [];
}
