/*
 * Loads one stock transfer by its local id, together with the warehouse and store lists, and
 * builds display strings for a detail view with navigation back to the list or into the edit page.
 * Each parameter change refetches all three before clearing the loading flag, so the name lookups
 * resolve against current lists.
 */
using Microsoft.AspNetCore.Components;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.StockTransfer;

namespace Mirelin.Maui.Components.Pages.StockTransfer;

public partial class StockTransferDetail : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private StockTransferLocalService Service { get; set; } = default!;

    [Parameter] public string LocalId { get; set; } = "";

    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditStockTransfer");
    private bool loading = true;
    private StockTransferEditModel? model;
    private List<StockTransferLocationOption> warehouses = new();
    private List<StockTransferLocationOption> stores = new();

    /// <summary>
    /// A positive server id gives e.g. "ST-42"; otherwise up to eight characters of the local id
    /// are uppercased, so "ab12cd34ef" becomes "LOCAL-AB12CD34" and Math.Min keeps shorter ids in
    /// range.
    /// </summary>
    private string Reference => model?.ServerId is > 0 ? $"ST-{model.ServerId}" : $"LOCAL-{LocalId[..Math.Min(8, LocalId.Length)].ToUpperInvariant()}";

    protected override async Task OnParametersSetAsync()
    {
        loading = true;
        warehouses = await Service.GetWarehousesAsync();
        stores = await Service.GetStoresAsync();
        model = await Service.GetForEditAsync(LocalId);
        loading = false;
    }

    /// <summary>
    /// A null id or an id with no match yields the dash placeholder.
    /// </summary>
    private string Find(IEnumerable<StockTransferLocationOption> x, int? id) =>
        x.FirstOrDefault(a => a.Id == id)?.Name ?? "—";

    /// <summary>
    /// Only a positive warehouse id picks the warehouse list; anything else falls back to the store
    /// lookup, so a transfer with neither id set shows "Store  —".
    /// </summary>
    private string FromName => model?.FromWarehouseId is > 0 ? "Warehouse  " + Find(warehouses, model.FromWarehouseId) : "Store  " + Find(stores, model?.FromStoreId);
    private string ToName => model?.ToWarehouseId is > 0 ? "Warehouse  " + Find(warehouses, model.ToWarehouseId) : "Store  " + Find(stores, model?.ToStoreId);
    private void Back() => Navigation.NavigateTo("/stock-transfers", false, false);
    private void Edit() => Navigation.NavigateTo("/stock-transfers/upsert/" + LocalId, false, false);
}
