/*
 * A Blazor page that creates or edits one stock transfer between warehouses and stores, with its
 * markup built directly in BuildRenderTree. Each parameter set loads both location lists and, when
 * a LocalId is routed in, the stored transfer. The chosen transfer type decides which origin and
 * destination pickers render, and the origin drives every product search through
 * StockTransferLocalService. Product lines can be added from the native select change, from
 * Select2 callbacks the page script invokes, or from the barcode scanner. Changes that alter
 * picker options set select2Init so the next OnAfterRenderAsync re-runs the script initializer,
 * while render keys force some elements to be rebuilt. Script references created on first render
 * are released in DisposeAsync, and Save hands the model to the service, then navigates to its
 * detail page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Models.Shared;
using Mirelin.Maui.Services.StockTransfer;
using System.Globalization;

namespace Mirelin.Maui.Components.Pages.StockTransfer;

/// <summary>
/// Two routes: without a segment the page starts a new transfer, and with one it loads that
/// transfer, falling back to an empty model when the service returns none.
/// </summary>
[Route("/stock-transfers/upsert")]
[Route("/stock-transfers/upsert/{LocalId}")]
public class StockTransferUpsert : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private StockTransferLocalService Service { get; set; } = null!;

    /// <summary>
    /// Read only in OnParametersSetAsync. Edit mode itself comes from model.LocalId, so a routed id
    /// that finds nothing gives a blank model in add mode.
    /// </summary>
    [Parameter] public string? LocalId { get; set; }
    /// <summary>
    /// Working copy bound to every input. It is replaced wholesale when an existing transfer loads.
    /// </summary>
    private StockTransferEditModel model = new();
    private List<StockTransferLocationOption> warehouses = [];
    private List<StockTransferLocationOption> stores = [];
    /// <summary>
    /// Current product search results for the chosen origin, already stripped of products present
    /// in model.Details and capped at 50. Both selection handlers accept only ids found here.
    /// </summary>
    private List<StockTransferProductOption> suggestions = [];
    /// <summary>
    /// Last search term. It is reset to empty after each add, so the next LoadProducts searches
    /// with an empty term.
    /// </summary>
    private string productSearch = "";
    /// <summary>
    /// Bound to the product select's value. It is always reset to "" after handling, so the picker
    /// shows the placeholder option again.
    /// </summary>
    private string selectedProductId = "";
    private string error = "";
    /// <summary>
    /// loading starts true, so the spinner shows until OnParametersSetAsync finishes. saving
    /// disables the Save button while SaveAsync runs.
    /// </summary>
    private bool saving, loading = true;
    /// <summary>
    /// Set whenever select options may have changed. OnAfterRenderAsync consumes it once, after
    /// loading is false, to re-run the script's Select2 initializer.
    /// </summary>
    private bool select2Init;
    /// <summary>
    /// Each is incremented to give an element a new key, which makes Blazor discard and recreate it
    /// rather than patch it. productPickerRenderKey targets the picker row and
    /// transferTypeRenderKey the transfer type block.
    /// </summary>
    private int productPickerRenderKey, transferTypeRenderKey;
    /// <summary>
    /// Reference passed to the barcode script. It is disposed and set back to null if setup throws.
    /// </summary>
    private DotNetObjectReference<StockTransferUpsert>? barcodeScannerRef;
    private bool barcodeScannerInitialized;
    /// <summary>
    /// One reference shared by every Select2 search and selection registration, disposed in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<StockTransferUpsert>? select2SearchRef;

    /// <summary>
    /// A model that already carries a LocalId counts as edit mode, and the UI then disables the
    /// type and location selects.
    /// </summary>
    private bool EditMode => !string.IsNullOrWhiteSpace(model.LocalId);
    /// <summary>
    /// TransferType values are direction pairs such as "warehousetostore": StartsWith checks the
    /// origin and EndsWith the destination. That value makes FromWarehouse and ToStore true and the
    /// other two false. An empty type makes all four false, so no location select renders.
    /// </summary>
    private bool FromWarehouse => model.TransferType.StartsWith("warehouse");
    private bool FromStore => model.TransferType.StartsWith("store");
    private bool ToWarehouse => model.TransferType.EndsWith("warehouse");
    private bool ToStore => model.TransferType.EndsWith("store");
    /// <summary>
    /// A null operand makes the lifted comparison false, so with no origin chosen this is false.
    /// For example, FromWarehouseId null and FromStoreId 3 gives 3 &gt; 0, which is true.
    /// TypeChanged clears all ids, so normally at most one origin id is set.
    /// </summary>
    private bool HasOrigin => (model.FromWarehouseId ?? model.FromStoreId) > 0;

    /// <summary>
    /// Reloads both location lists and the routed transfer, then clears loading and requests a
    /// Select2 init. The closing product search yields an empty list until an origin exists.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        warehouses = await Service.GetWarehousesAsync();
        stores = await Service.GetStoresAsync();
        if (LocalId is not null)
            model = await Service.GetForEditAsync(LocalId) ?? new();
        loading = false;
        select2Init = true;
        await LoadProducts();
    }
    /// <summary>
    /// On the first render the scanner and the Select2 callbacks are registered, each inside its
    /// own try. A script failure disposes only that reference and leaves the rest of the page
    /// working.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first && !barcodeScannerInitialized)
        {
            try
            {
                barcodeScannerRef = DotNetObjectReference.Create(this);
                // Registers ProcessBarcodeAsync by name, so the script can call it through
                // barcodeScannerRef with each scanned code.
                await JS.InvokeVoidAsync("mirelinBarcodeScanner.init", barcodeScannerRef, nameof(ProcessBarcodeAsync), "#transfer-product", true);
                barcodeScannerInitialized = true;
            }
            catch
            {
                barcodeScannerRef?.Dispose(); barcodeScannerRef = null;
            }
        }
        if (first)
        {
            try
            {
                // The same reference is registered for the product search and for five selection
                // sources keyed by element id. This lets the script route each Select2 pick to the
                // matching JSInvokable method.
                select2SearchRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("mirelinSelect2.registerSearchSource", "transfer-product", select2SearchRef, nameof(SearchProductsForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "transfer-product", select2SearchRef, nameof(SelectProductForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "transfer-from-warehouse", select2SearchRef, nameof(SelectFromWarehouseAsync));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "transfer-from-store", select2SearchRef, nameof(SelectFromStoreAsync));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "transfer-to-warehouse", select2SearchRef, nameof(SelectToWarehouseAsync));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "transfer-to-store", select2SearchRef, nameof(SelectToStoreAsync));
                await JS.InvokeVoidAsync("mirelinSelect2.bindSelectionSources", "#transfer-product");
            }
            catch
            {
                select2SearchRef?.Dispose(); select2SearchRef = null;
            }
        }
        // Initialization waits until loading is over, since the form selects are not rendered
        // while the spinner shows. Clearing the flag before the calls gives one init per request,
        // and any failure is ignored.
        if (!select2Init || loading) return;
        select2Init = false;
        try { await JS.InvokeVoidAsync("mirelinSelect2.init", ".transfer-select2"); await JS.InvokeVoidAsync("mirelinSelect2.init", ".transfer-product-select2"); } catch { }
    }
    /// <summary>
    /// Called after the binder has stored the new TransferType. All four location ids, the lines
    /// and the suggestions are reset because the old ids may refer to the wrong kind of location.
    /// Bumping transferTypeRenderKey rebuilds the type block, and the pickers are re-initialized.
    /// </summary>
    private async Task TypeChanged()
    {
        model.FromWarehouseId = model.FromStoreId = model.ToWarehouseId = model.ToStoreId = null;
        model.Details.Clear(); suggestions.Clear(); select2Init = true; transferTypeRenderKey++; await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Called whenever an origin id changes. Outside edit mode the lines are dropped, since their
    /// stock and cost were copied from the previous origin's results. The suggestion list is then
    /// reloaded for the new origin.
    /// </summary>
    private async Task OriginChanged()
    {
        if (!EditMode) model.Details.Clear();
        await LoadProducts(); select2Init = true;
    }
    /// <summary>
    /// Invoked by the script on a From Warehouse pick. Any value that is not a positive integer
    /// clears the id: "7" sets 7, while "" or "0" sets null and leaves HasOrigin false unless a
    /// store id is set.
    /// </summary>
    [JSInvokable]
    public async Task SelectFromWarehouseAsync(string selectedId)
    {
        model.FromWarehouseId = int.TryParse(selectedId, out var id) && id > 0 ? id : null;
        await OriginChanged();
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Store-origin counterpart of SelectFromWarehouseAsync, with the same parsing rule.
    /// </summary>
    [JSInvokable]
    public async Task SelectFromStoreAsync(string selectedId)
    {
        model.FromStoreId = int.TryParse(selectedId, out var id) && id > 0 ? id : null;
        await OriginChanged();
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Destination picks only store the id, because products come from the origin alone.
    /// InvokeAsync runs the update on the renderer's context, since the call arrives from the
    /// script.
    /// </summary>
    [JSInvokable]
    public Task SelectToWarehouseAsync(string selectedId) => InvokeAsync(() =>
    {
        model.ToWarehouseId = int.TryParse(selectedId, out var id) && id > 0 ? id : null;
        StateHasChanged();
    });
    [JSInvokable]
    public Task SelectToStoreAsync(string selectedId) => InvokeAsync(() =>
    {
        model.ToStoreId = int.TryParse(selectedId, out var id) && id > 0 ? id : null;
        StateHasChanged();
    });
    /// <summary>
    /// The location kind is passed as "Warehouse" or "Store" according to FromWarehouse, with
    /// whichever origin id is set, or 0. Example: 60 matches of which 3 are already lines leaves
    /// 57, and Take keeps the first 50.
    /// </summary>
    private async Task LoadProducts()
    {
        if (!HasOrigin) { suggestions.Clear(); return; }
        suggestions = (await Service.SearchProductsAsync(FromWarehouse ? "Warehouse" : "Store", model.FromWarehouseId ?? model.FromStoreId ?? 0, productSearch)).Where(x => !model.Details.Any(d => d.ProductId == x.ProductId)).Take(50).ToList();
    }
    /// <summary>
    /// Change handler of the hidden search input that the product select names through
    /// data-search-input-id. It stores the term and reloads suggestions.
    /// </summary>
    private async Task SearchBridgeChanged(ChangeEventArgs e) { productSearch = e.Value?.ToString() ?? ""; await LoadProducts(); select2Init = true; }
    /// <summary>
    /// Native change path for the product select. Only an id present in the current suggestions
    /// adds a line, copying name, code, unit, stock and cost. Anything else, such as the empty
    /// placeholder, adds nothing but still resets the picker.
    /// </summary>
    private async Task ProductSelected(ChangeEventArgs e)
    {
        selectedProductId = e.Value?.ToString() ?? "";
        // A new picker key makes the row rebuild, so the Select2 widget starts from an empty
        // selection.
        if (int.TryParse(selectedProductId, out var id)) { var p = suggestions.FirstOrDefault(p => p.ProductId == id); if (p is not null) { model.Details.Add(new() { ProductId = p.ProductId, ProductName = p.Name, ProductCode = p.Code, UnitName = p.UnitName, AvailableStock = p.AvailableStock, UnitCost = p.UnitCost }); productPickerRenderKey++; } }
        selectedProductId = ""; productSearch = ""; await LoadProducts(); select2Init = true;
    }
    /// <summary>
    /// The index comes from the render loop's captured copy. The refreshed search is started
    /// without being awaited, so the removed product reappears among the suggestions only once that
    /// search completes.
    /// </summary>
    private void Remove(int i) { model.Details.RemoveAt(i); _ = LoadProducts(); select2Init = true; }
    /// <summary>
    /// Opens the product picker from the plus button. Script failures are ignored.
    /// </summary>
    private async Task OpenProductSelect() { try { await JS.InvokeVoidAsync("mirelinSelect2.open", "#transfer-product"); } catch { } }
    /// <summary>
    /// Script counterpart of ProductSelected, which ends with an explicit render because the call
    /// does not arrive as a Blazor event. It depends on SearchProductsForSelect2Async having
    /// already put the picked id into suggestions.
    /// </summary>
    [JSInvokable]
    public async Task SelectProductForSelect2Async(string selectedId)
    {
        if (int.TryParse(selectedId, out var id))
        {
            var p = suggestions.FirstOrDefault(p => p.ProductId == id);
            if (p is not null)
            {
                model.Details.Add(new()
                {
                    ProductId = p.ProductId,
                    ProductName = p.Name,
                    ProductCode = p.Code,
                    UnitName = p.UnitName,
                    AvailableStock = p.AvailableStock,
                    UnitCost = p.UnitCost
                });
                productPickerRenderKey++;
            }
        }
        selectedProductId = "";
        productSearch = "";
        await LoadProducts();
        select2Init = true;
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// Returns no results without an origin. Besides building the script's result list, it replaces
    /// suggestions and productSearch, which is what lets a later selection find the chosen id.
    /// Stock is formatted with two decimals in invariant culture, so 1234.5 becomes "1,234.50".
    /// OutOfStock is set below 1, so 0.5 counts as out of stock.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchProductsForSelect2Async(string term)
    {
        if (!HasOrigin) return [];
        suggestions = (await Service.SearchProductsAsync(
            FromWarehouse ? "Warehouse" : "Store",
            model.FromWarehouseId ?? model.FromStoreId ?? 0,
            term))
            .Where(x => !model.Details.Any(d => d.ProductId == x.ProductId))
            .Take(50)
            .ToList();
        productSearch = term;
        return suggestions.Select(x => new Select2ResultDto
        {
            Id = x.ProductId.ToString(CultureInfo.InvariantCulture),
            Text = $"{x.Name} - {x.Code}",
            Stock = x.AvailableStock.ToString("N2", CultureInfo.InvariantCulture),
            Unit = x.UnitName,
            OutOfStock = x.AvailableStock < 1
        }).ToList();
    }
    /// <summary>
    /// Scanner callback. A null code becomes "", and a scan made before an origin is chosen only
    /// shows a warning. A known, in-stock product either raises the quantity of its existing line
    /// or is added as a new line. Every outcome shows a toast, and toast failures are swallowed so
    /// they never stop the update.
    /// </summary>
    [JSInvokable]
    public async Task ProcessBarcodeAsync(string code)
    {
        code = (code ?? "").Trim();

        if (!HasOrigin)
        {
            try { await JS.InvokeVoidAsync("mirelinToast.warning", "Please select the source location before scanning."); }
            catch { }
            return;
        }

        // Search by exact barcode only — partial name matches are intentionally ignored.
        var matches = await Service.SearchProductsAsync(
            FromWarehouse ? "Warehouse" : "Store",
            model.FromWarehouseId ?? model.FromStoreId ?? 0,
            code);

        // Ordinal comparison is case-sensitive, so a scanned "ab12" does not match a product code
        // "AB12".
        var found = matches.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.Ordinal));
        if (found is null)
        {
            try { await JS.InvokeVoidAsync("mirelinToast.error", "No product found for barcode: " + code); }
            catch { }
            return;
        }

        // Uses the same threshold of 1 as the picker's OutOfStock flag.
        if (found.AvailableStock < 1)
        {
            try { await JS.InvokeVoidAsync("mirelinToast.warning", $"\"{found.Name} - {found.Code}\" is out of stock."); }
            catch { }
            return;
        }

        // These matches are not filtered against existing lines. An already listed product is
        // therefore still found here and gets a quantity increase instead of a duplicate line.
        var existing = model.Details.FirstOrDefault(d => d.ProductId == found.ProductId);
        if (existing is not null)
        {
            // A quantity below 1 is treated as 1 before the check. With stock 5, quantity 3
            // becomes 4 and quantity 4 becomes 5, while quantity 5 is refused because 5 >= 5.
            var newQty = Math.Max(existing.Quantity, 1);
            if (newQty >= existing.AvailableStock)
            {
                try { await JS.InvokeVoidAsync("mirelinToast.warning", $"Cannot exceed available stock for \"{found.Name} - {found.Code}\"."); }
                catch { }
                return;
            }
            existing.Quantity = newQty + 1;
            try { await JS.InvokeVoidAsync("mirelinToast.success", "Qty updated → " + found.Name + " - " + found.Code); }
            catch { }
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Quantity is not set here, so the new line keeps the detail type's default. The picker is
        // then reset and the suggestions reloaded, so the product drops out of them.
        model.Details.Add(new()
        {
            ProductId = found.ProductId,
            ProductName = found.Name,
            ProductCode = found.Code,
            UnitName = found.UnitName,
            AvailableStock = found.AvailableStock,
            UnitCost = found.UnitCost
        });
        productPickerRenderKey++;
        selectedProductId = "";
        productSearch = "";
        await LoadProducts();
        select2Init = true;

        try { await JS.InvokeVoidAsync("mirelinToast.success", found.Name + " - " + found.Code + " added!"); }
        catch { }
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>
    /// saving disables the button while SaveAsync runs. wasEdit is read before the call, so the
    /// toast reflects the mode the user saved in. On success the page navigates to the detail of
    /// the LocalId the service returns. On failure the service message, or a generic one when it
    /// gives none, appears in the alert and in a toast.
    /// </summary>
    private async Task Save()
    {
        saving = true; error = "";
        var wasEdit = EditMode;
        var r = await Service.SaveAsync(model);
        saving = false;
        if (r.Success)
        {
            try { await JS.InvokeVoidAsync("mirelinToast.success", wasEdit ? "Stock transfer updated successfully." : "Stock transfer created successfully."); }
            catch { }
            Navigation.NavigateTo("/stock-transfers/detail/" + r.LocalId);
        }
        else
        {
            error = r.ErrorMessage ?? "Unable to save.";
            try { await JS.InvokeVoidAsync("mirelinToast.error", error); }
            catch { }
        }
    }
    private void Back() => Navigation.NavigateTo("/stock-transfers");
    /// <summary>
    /// Asks the script to tear down the scanner and ignores any failure, so both references are
    /// still disposed afterwards. Both are then set to null, so a repeated call skips them.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await JS.InvokeVoidAsync("mirelinBarcodeScanner.destroy"); }
        catch { }
        barcodeScannerRef?.Dispose(); barcodeScannerRef = null;
        select2SearchRef?.Dispose(); select2SearchRef = null;
    }

    /// <summary>
    /// Each sequence number must stay fixed for its position, including inside loops, so diffing
    /// can match frames across renders. Output order is title, header, optional error alert, then
    /// either the spinner or the form, and finally a style block that is always present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, EditMode ? "Edit" : "Add");
            title.AddContent(3, " Transfer");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "card bg-light-info shadow-none mb-4");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card-body px-4 py-3 d-flex justify-content-between align-items-center");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h4");
        builder.AddAttribute(11, "class", "mb-1");
        builder.AddContent(12, EditMode ? "Edit" : "Add");
        builder.AddContent(13, " Transfer");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n            ");
        builder.OpenElement(15, "small");
        builder.AddMarkupContent(16, "Stock Transfers &nbsp;•&nbsp; ");
        builder.AddContent(17, EditMode ? "Edit" : "Create");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "btn btn-danger");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        builder.AddMarkupContent(22, "<i class=\"ti ti-list me-1\"></i>Transfer List\r\n        ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown only after a failed save has set error.
        if (error.Length > 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "alert alert-danger");
            builder.AddContent(25, error);
            builder.CloseElement();
        }

        if (loading)
        {
            builder.AddMarkupContent(26, "<div class=\"text-center py-5\"><div class=\"spinner-border\"></div></div>");
        }
        else
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "card border border-secondary transfer-form");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "card-body");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "row g-3");

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col-md-4");
            // Keyed block, so a TypeChanged bump replaces the element and the script gets a fresh
            // select.
            builder.SetKey(transferTypeRenderKey);
            builder.AddMarkupContent(35, "<label class=\"form-label\">Transfer Type <span class=\"text-danger\">*</span></label>\r\n                    ");
            builder.OpenElement(36, "select");
            builder.AddAttribute(37, "class", "form-select mirelin-select2 transfer-select2");
            builder.AddAttribute(38, "data-placeholder", "Select transfer type");
            // The type select and all location selects are disabled in edit mode, so a saved
            // transfer's route cannot change from the form.
            builder.AddAttribute(39, "disabled", EditMode);
            builder.AddAttribute(40, "value", BindConverter.FormatValue(model.TransferType));
            // The binder stores the value, then runs TypeChanged to reset everything that depended
            // on the old type.
            builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder<string>(this, async value =>
            {
                model.TransferType = value;
                await TypeChanged();
            }, model.TransferType));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value");
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n                        ");
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "warehousetowarehouse");
            builder.AddMarkupContent(47, "Warehouse → Warehouse");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\r\n                        ");
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "warehousetostore");
            builder.AddMarkupContent(51, "Warehouse → Store");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                        ");
            builder.OpenElement(53, "option");
            builder.AddAttribute(54, "value", "storetowarehouse");
            builder.AddMarkupContent(55, "Store → Warehouse");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\r\n                        ");
            builder.OpenElement(57, "option");
            builder.AddAttribute(58, "value", "storetostore");
            builder.AddMarkupContent(59, "Store → Store");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The four location blocks render according to the type. Keying each by "from:" or
            // "to:" plus the type rebuilds them when the type changes. For example, switching from
            // "warehousetostore" to "storetostore" removes the warehouse origin and creates a new
            // store origin element.
            if (FromWarehouse)
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "col-md-4");
                builder.SetKey("from:" + model.TransferType);
                builder.AddMarkupContent(62, "<label class=\"form-label\">From Warehouse *</label>\r\n                        ");
                builder.OpenElement(63, "select");
                builder.AddAttribute(64, "id", "transfer-from-warehouse");
                builder.AddAttribute(65, "class", "form-select mirelin-select2 transfer-select2");
                builder.AddAttribute(66, "data-placeholder", "Select warehouse");
                builder.AddAttribute(67, "disabled", EditMode);
                // A null id is formatted as an empty value, which selects the placeholder option.
                builder.AddAttribute(68, "value", BindConverter.FormatValue(model.FromWarehouseId));
                builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder<int?>(this, async value =>
                {
                    model.FromWarehouseId = value;
                    await OriginChanged();
                }, model.FromWarehouseId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(70, "option");
                builder.AddAttribute(71, "value");
                builder.CloseElement();
                foreach (var warehouse in warehouses)
                {
                    builder.OpenElement(72, "option");
                    builder.AddAttribute(73, "value", warehouse.Id);
                    builder.AddContent(74, warehouse.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (FromStore)
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "col-md-4");
                builder.SetKey("from:" + model.TransferType);
                builder.AddMarkupContent(77, "<label class=\"form-label\">From Store *</label>\r\n                        ");
                builder.OpenElement(78, "select");
                builder.AddAttribute(79, "id", "transfer-from-store");
                builder.AddAttribute(80, "class", "form-select mirelin-select2 transfer-select2");
                builder.AddAttribute(81, "data-placeholder", "Select store");
                builder.AddAttribute(82, "disabled", EditMode);
                builder.AddAttribute(83, "value", BindConverter.FormatValue(model.FromStoreId));
                builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder<int?>(this, async value =>
                {
                    model.FromStoreId = value;
                    await OriginChanged();
                }, model.FromStoreId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(85, "option");
                builder.AddAttribute(86, "value");
                builder.CloseElement();
                foreach (var store in stores)
                {
                    builder.OpenElement(87, "option");
                    builder.AddAttribute(88, "value", store.Id);
                    builder.AddContent(89, store.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (ToWarehouse)
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "col-md-4");
                builder.SetKey("to:" + model.TransferType);
                builder.AddMarkupContent(92, "<label class=\"form-label\">To Warehouse *</label>\r\n                        ");
                builder.OpenElement(93, "select");
                builder.AddAttribute(94, "id", "transfer-to-warehouse");
                builder.AddAttribute(95, "class", "form-select mirelin-select2 transfer-select2");
                builder.AddAttribute(96, "data-placeholder", "Select warehouse");
                builder.AddAttribute(97, "disabled", EditMode);
                builder.AddAttribute(98, "value", BindConverter.FormatValue(model.ToWarehouseId));
                // Destination binders only store the id, matching the script path in
                // SelectToWarehouseAsync.
                builder.AddAttribute(99, "onchange", EventCallback.Factory.CreateBinder<int?>(this, value => model.ToWarehouseId = value, model.ToWarehouseId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(100, "option");
                builder.AddAttribute(101, "value");
                builder.CloseElement();
                foreach (var warehouse in warehouses)
                {
                    builder.OpenElement(102, "option");
                    builder.AddAttribute(103, "value", warehouse.Id);
                    builder.AddContent(104, warehouse.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (ToStore)
            {
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "col-md-4");
                builder.SetKey("to:" + model.TransferType);
                builder.AddMarkupContent(107, "<label class=\"form-label\">To Store *</label>\r\n                        ");
                builder.OpenElement(108, "select");
                builder.AddAttribute(109, "id", "transfer-to-store");
                builder.AddAttribute(110, "class", "form-select mirelin-select2 transfer-select2");
                builder.AddAttribute(111, "data-placeholder", "Select store");
                builder.AddAttribute(112, "disabled", EditMode);
                builder.AddAttribute(113, "value", BindConverter.FormatValue(model.ToStoreId));
                builder.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder<int?>(this, value => model.ToStoreId = value, model.ToStoreId));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(115, "option");
                builder.AddAttribute(116, "value");
                builder.CloseElement();
                foreach (var store in stores)
                {
                    builder.OpenElement(117, "option");
                    builder.AddAttribute(118, "value", store.Id);
                    builder.AddContent(119, store.Name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "col-12");
            builder.AddMarkupContent(122, "<label class=\"form-label\">Note</label>\r\n                    ");
            builder.OpenElement(123, "textarea");
            builder.AddAttribute(124, "class", "form-control text-uppercase");
            builder.AddAttribute(125, "rows", "2");
            builder.AddAttribute(126, "placeholder", "OPTIONAL...");
            builder.AddAttribute(127, "value", BindConverter.FormatValue(model.Note));
            builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder<string>(this, value => model.Note = value, model.Note));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(129, "\r\n\r\n            <hr class=\"my-4\">\r\n\r\n            ");
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "table-responsive");
            builder.OpenElement(132, "table");
            builder.AddAttribute(133, "class", "table table-bordered align-middle transfer-products");
            builder.AddMarkupContent(134, "<thead><tr><th>#</th>\r\n                            <th style=\"min-width:300px\">Product</th>\r\n                            <th>Unit</th>\r\n                            <th>Stock</th>\r\n                            <th>Qty</th>\r\n                            <th>Cost</th>\r\n                            <th>Subtotal</th>\r\n                            <th></th></tr></thead>\r\n                    ");
            builder.OpenElement(135, "tbody");
            // Each row is keyed by its detail object, so removing a line drops that row rather
            // than shifting inputs onto the wrong product.
            for (var i = 0; i < model.Details.Count; i++)
            {
                var line = model.Details[i];
                // Copy of the loop variable, so each remove button's closure keeps its own index.
                var index = i;
                builder.OpenElement(136, "tr");
                builder.SetKey(line);
                builder.OpenElement(137, "td");
                builder.AddContent(138, i + 1);
                builder.CloseElement();
                builder.AddMarkupContent(139, "\r\n                                ");
                builder.OpenElement(140, "td");
                builder.OpenElement(141, "strong");
                builder.AddContent(142, line.ProductName);
                builder.CloseElement();
                builder.AddMarkupContent(143, "\r\n                                    ");
                builder.OpenElement(144, "small");
                builder.AddAttribute(145, "class", "d-block text-muted");
                builder.AddContent(146, line.ProductCode);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(147, "\r\n                                ");
                builder.OpenElement(148, "td");
                builder.AddContent(149, line.UnitName);
                builder.CloseElement();
                builder.AddMarkupContent(150, "\r\n                                ");
                builder.OpenElement(151, "td");
                builder.AddContent(152, line.AvailableStock.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(153, "\r\n                                ");
                builder.OpenElement(154, "td");
                builder.OpenElement(155, "input");
                builder.AddAttribute(156, "type", "number");
                builder.AddAttribute(157, "min", "1");
                // These are browser-side input limits only; Quantity itself is not clamped here.
                builder.AddAttribute(158, "max", line.AvailableStock);
                builder.AddAttribute(159, "class", "form-control");
                builder.AddAttribute(160, "value", BindConverter.FormatValue(line.Quantity, CultureInfo.InvariantCulture));
                builder.AddAttribute(161, "onchange", EventCallback.Factory.CreateBinder<int>(this, value => line.Quantity = value, line.Quantity, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(162, "\r\n                                ");
                builder.OpenElement(163, "td");
                builder.AddContent(164, line.UnitCost.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(165, "\r\n                                ");
                builder.OpenElement(166, "td");
                // Subtotal comes from the detail model, and the footer sums these values.
                builder.AddContent(167, line.Subtotal.ToString("N2"));
                builder.CloseElement();
                builder.AddMarkupContent(168, "\r\n                                ");
                builder.OpenElement(169, "td");
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "class", "btn btn-danger btn-sm");
                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(index)));
                builder.AddMarkupContent(174, "<i class=\"ti ti-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Picker row keyed by productPickerRenderKey. Each add produces a new key, so the row
            // and its select are recreated empty.
            builder.OpenElement(175, "tr");
            builder.SetKey(productPickerRenderKey);
            builder.AddMarkupContent(176, "<td>#</td>\r\n                            ");
            builder.OpenElement(177, "td");
            builder.OpenElement(178, "select");
            builder.AddAttribute(179, "id", "transfer-product");
            builder.AddAttribute(180, "class", "form-select mirelin-select2 transfer-product-select2");
            builder.AddAttribute(181, "data-placeholder", "Search product");
            builder.AddAttribute(182, "data-search-input-id", "transfer-product-search");
            // The picker and the plus button stay disabled until HasOrigin holds.
            builder.AddAttribute(183, "disabled", !HasOrigin);
            builder.AddAttribute(184, "value", selectedProductId);
            builder.AddAttribute(185, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProductSelected));
            builder.OpenElement(186, "option");
            builder.AddAttribute(187, "value");
            builder.CloseElement();
            foreach (var product in suggestions)
            {
                builder.OpenElement(188, "option");
                builder.AddAttribute(189, "value", product.ProductId);
                // Keying options by product id keeps each option matched to its product when the
                // suggestion list is filtered or reordered.
                builder.SetKey(product.ProductId);
                builder.AddContent(190, product.Name);
                builder.AddContent(191, " - ");
                builder.AddContent(192, product.Code);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(193, "\r\n                                ");
            // Hidden input that the product select points to through data-search-input-id. A
            // change event on it runs SearchBridgeChanged with its value as the search term.
            builder.OpenElement(194, "input");
            builder.AddAttribute(195, "id", "transfer-product-search");
            builder.AddAttribute(196, "type", "hidden");
            builder.AddAttribute(197, "value", productSearch);
            builder.AddAttribute(198, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchBridgeChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(199, "\r\n                            <td colspan=\"5\"></td>\r\n                            ");
            builder.OpenElement(200, "td");
            builder.OpenElement(201, "button");
            builder.AddAttribute(202, "class", "btn btn-success btn-sm");
            builder.AddAttribute(203, "disabled", !HasOrigin);
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenProductSelect));
            builder.AddMarkupContent(205, "<i class=\"ti ti-plus\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(206, "\r\n                    ");
            builder.OpenElement(207, "tfoot");
            builder.OpenElement(208, "tr");
            builder.AddMarkupContent(209, "<th colspan=\"6\" class=\"text-end\">GRAND TOTAL</th>\r\n                            ");
            builder.OpenElement(210, "th");
            // Recomputed on every render, so two lines of 10.00 and 2.50 show 12.50.
            builder.AddContent(211, model.Details.Sum(x => x.Subtotal).ToString("N2"));
            builder.CloseElement();
            builder.AddMarkupContent(212, "\r\n                            <th></th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(213, "\r\n        ");
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "card-footer text-end");
            builder.OpenElement(216, "button");
            builder.AddAttribute(217, "class", "btn btn-outline-primary me-2");
            builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
            builder.AddContent(219, "Back");
            builder.CloseElement();
            builder.AddMarkupContent(220, "\r\n            ");
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "class", "btn btn-danger");
            // Disabled while saving, so a second click cannot start another SaveAsync during the
            // first.
            builder.AddAttribute(223, "disabled", saving);
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddMarkupContent(225, "<i class=\"ti ti-device-floppy me-1\"></i>");
            builder.AddContent(226, saving ? "Saving..." : "Save");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Emitted on every render, outside the loading branch. It scopes Select2 widths and table
        // borders to the form through the transfer-form and transfer-products classes.
        builder.AddMarkupContent(227, "<style>\r\n    .transfer-form .select2-container {\r\n        width: 100% !important;\r\n    }\r\n\r\n    .transfer-form .select2-selection--single {\r\n        height: 38px !important;\r\n        border-color: #dfe5ef !important;\r\n    }\r\n\r\n    .transfer-form .select2-selection__rendered {\r\n        line-height: 36px !important;\r\n    }\r\n\r\n    .transfer-products {\r\n        border-collapse: collapse !important;\r\n    }\r\n\r\n        .transfer-products > :not(caption) > * > * {\r\n            border: 1px solid #dfe5ef !important;\r\n        }\r\n\r\n        .transfer-products thead th {\r\n            background: #f4f6f8;\r\n            text-transform: uppercase;\r\n            font-size: .76rem;\r\n        }\r\n\r\n        .transfer-products td {\r\n            vertical-align: middle;\r\n        }\r\n\r\n    @media (max-width: 576px) {\r\n        .transfer-form .card-body {\r\n            padding: 14px;\r\n        }\r\n\r\n        .transfer-products {\r\n            min-width: 900px;\r\n        }\r\n    }\r\n</style>");
    }
}
