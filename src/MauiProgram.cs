/*
 * Builds the app's dependency container, registers the local, push and sync services as
 * singletons, then starts background sync before returning the app. A type added with AddSingleton
 * is one shared instance for the app's lifetime. The container creates it with its constructor
 * dependencies the first time something asks for it. Registration order does not set construction
 * order; what matters is that every type a constructor needs is registered before Build.
 * AutoSyncService is resolved and started right after Build, so it and everything it depends on
 * are created at startup.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Logging;
using Mirelin.Maui.Data;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Brand;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Customer;
using Mirelin.Maui.Services.Dashboard;
using Mirelin.Maui.Services.DeliveryNote;
using Mirelin.Maui.Services.Expense;
using Mirelin.Maui.Services.ExpenseCategory;
using Mirelin.Maui.Services.Location;
using Mirelin.Maui.Services.Pos;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Product;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.PurchaseReturn;
using Mirelin.Maui.Services.Quotation;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.SaleReturn;
using Mirelin.Maui.Services.Settings;
using Mirelin.Maui.Services.Stock;
using Mirelin.Maui.Services.StockTransfer;
using Mirelin.Maui.Services.Store;
using Mirelin.Maui.Services.Supplier;
using Mirelin.Maui.Services.Sync;
using Mirelin.Maui.Services.Unit;
using Mirelin.Maui.Services.Update;
using Mirelin.Maui.Services.Warehouse;

namespace Mirelin.Maui
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            // Passing useDefaults: true keeps the framework's standard setup, which the calls
            // below extend.
            var builder = MauiApp.CreateBuilder(useDefaults: true);

            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias the UI uses to refer to this font, so
                    // renaming it means changing every place that uses the alias.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                });


            // Adds the services the Blazor WebView host needs to render Razor components, such as
            // AppUpdateGate.
            builder.Services.AddMauiBlazorWebView();
            // As a singleton, every consumer receives the same AuthSession instance.
            builder.Services.AddSingleton<AuthSession>();

            // Dedicated HTTP client for the app→website API.
            builder.Services.AddSingleton<HttpClient>(sp => new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("MIRELIN_API_BASE_URL") is { Length: > 0 } apiBaseUrl ? apiBaseUrl : "https://pos.example/"),
                Timeout = TimeSpan.FromMinutes(60)
            });
            // Any service that takes an HttpClient in its constructor receives the single client
            // registered above. Its base address comes from the environment variable when that
            // variable is set and non-empty, and from the built-in fallback when it is unset or
            // empty. Its timeout of 60 minutes replaces the client's default of 100 seconds, so
            // long requests are not cut off early.
            builder.Services.AddSingleton<ApiClient>();
            builder.Services.AddSingleton<ProfileSyncService>();

            builder.Services.AddSingleton<AuthService>();

            // Local offline database (SQLite).
            builder.Services.AddSingleton<LocalDatabase>();

            // Printing
            builder.Services.AddSingleton<AppPrintService>();

            // Offline sync
            builder.Services.AddSingleton<SyncQueueService>();
            builder.Services.AddSingleton<SyncCursorService>();

            builder.Services.AddSingleton<ConflictResolutionService>();
            builder.Services.AddSingleton<ReferenceSyncService>();

            // Categories
            builder.Services.AddSingleton<CategoryLocalService>();
            // Each entity area registers a local service next to a push service, and some also add
            // a sync service. A new area needs each of its types added here; otherwise resolving a
            // class that takes one of them fails at runtime.
            builder.Services.AddSingleton<CategoryPushService>();

            // Brands
            builder.Services.AddSingleton<BrandLocalService>();
            builder.Services.AddSingleton<BrandPushService>();

            // Units
            builder.Services.AddSingleton<UnitLocalService>();
            builder.Services.AddSingleton<UnitPushService>();

            // Customers
            builder.Services.AddSingleton<CustomerLocalService>();
            builder.Services.AddSingleton<CustomerPushService>();

            // Customer accounts, like the supplier accounts below, add a sync service to the local
            // and push pair.
            builder.Services.AddSingleton<CustomerAccountLocalService>();
            builder.Services.AddSingleton<CustomerAccountSyncService>();
            builder.Services.AddSingleton<CustomerAccountPushService>();

            builder.Services.AddSingleton<SupplierAccountLocalService>();
            builder.Services.AddSingleton<SupplierAccountSyncService>();
            builder.Services.AddSingleton<SupplierAccountPushService>();

            builder.Services.AddSingleton<DashboardLocalService>();

            // Suppliers
            builder.Services.AddSingleton<SupplierLocalService>();
            builder.Services.AddSingleton<SupplierPushService>();

            // Expense categories (master) + expenses
            builder.Services.AddSingleton<ExpenseCategoryLocalService>();
            builder.Services.AddSingleton<ExpenseCategoryPushService>();
            builder.Services.AddSingleton<ExpenseLocalService>();
            builder.Services.AddSingleton<ExpensePushService>();
            builder.Services.AddSingleton<ExpenseSyncService>();

            // Products
            builder.Services.AddSingleton<ProductSyncService>();
            builder.Services.AddSingleton<ProductLocalService>();
            builder.Services.AddSingleton<ProductPushService>();

            builder.Services.AddSingleton<DefaultSettingLocalService>();
            builder.Services.AddSingleton<LocationSyncService>();

            builder.Services.AddSingleton<LocationLocalService>();

            // Stores
            builder.Services.AddSingleton<StoreLocalService>();
            builder.Services.AddSingleton<StorePushService>();

            builder.Services.AddSingleton<WarehouseLocalService>();
            builder.Services.AddSingleton<WarehousePushService>();

            builder.Services.AddSingleton<StockSyncService>();
            builder.Services.AddSingleton<StockLocalService>();
            builder.Services.AddSingleton<StockTransferLocalService>();
            builder.Services.AddSingleton<StockTransferSyncService>();
            builder.Services.AddSingleton<StockTransferPushService>();

            // Purchases
            builder.Services.AddSingleton<PurchaseReferenceSyncService>();
            builder.Services.AddSingleton<PurchaseReferenceLocalService>();
            builder.Services.AddSingleton<PurchaseSyncService>();
            builder.Services.AddSingleton<PurchaseLocalService>();
            builder.Services.AddSingleton<PurchasePushService>();

            // Purchase Returns
            builder.Services.AddSingleton<PurchaseReturnLocalService>();
            builder.Services.AddSingleton<PurchaseReturnFormLocalService>();
            builder.Services.AddSingleton<PurchaseReturnPushService>();
            builder.Services.AddSingleton<PurchaseReturnSyncService>();

            builder.Services.AddSingleton<SaleReferenceSyncService>();
            builder.Services.AddSingleton<SaleSyncService>();

            builder.Services.AddSingleton<SaleLocalService>();
            builder.Services.AddSingleton<SaleFormDataLocalService>();
            builder.Services.AddSingleton<SalePushService>();

            builder.Services.AddSingleton<PosLocalService>();
            builder.Services.AddSingleton<PosPushService>();
            builder.Services.AddSingleton<PosCustomerService>();
            builder.Services.AddSingleton<SaleDeleteLocalService>();
            builder.Services.AddSingleton<SalePrintLocalService>();

            // AppUpdateService is the instance AppUpdateGate injects. As a singleton, every page
            // that hosts the gate shares it. Registering it after the installer has no effect on
            // how either one is built.
            builder.Services.AddSingleton<PlatformAppUpdateInstaller>();
            builder.Services.AddSingleton<AppUpdateService>();

            builder.Services.AddSingleton<SaleReturnSyncService>();

            builder.Services.AddSingleton<SaleReturnLocalService>();
            builder.Services.AddSingleton<SaleReturnFormLocalService>();
            builder.Services.AddSingleton<SaleReturnPushService>();
            builder.Services.AddSingleton<SaleReturnDeleteLocalService>();

            builder.Services.AddSingleton<SaleReturnPrintLocalService>();

            builder.Services.AddSingleton<QuotationSyncService>();

            builder.Services.AddSingleton<QuotationLocalService>();
            builder.Services.AddSingleton<QuotationFormLocalService>();
            builder.Services.AddSingleton<QuotationPushService>();
            builder.Services.AddSingleton<QuotationDeleteLocalService>();
            builder.Services.AddSingleton<QuotationPrintLocalService>();

            builder.Services.AddSingleton<DeliveryNoteSyncService>();

            builder.Services.AddSingleton<DeliveryNoteLocalService>();
            builder.Services.AddSingleton<DeliveryNoteFormLocalService>();
            builder.Services.AddSingleton<DeliveryNoteDeleteLocalService>();
            builder.Services.AddSingleton<DeliveryNotePrintLocalService>();
            builder.Services.AddSingleton<DeliveryNotePushService>();

            // Engine + background auto-sync
            builder.Services.AddSingleton<SyncOrchestrationService>();
            // Only AutoSyncService is resolved eagerly below; every other singleton here is built
            // when something first requests it.
            builder.Services.AddSingleton<AutoSyncService>();

            // All registrations must be in place before Build, because the provider it creates is
            // the one app.Services exposes.
            var app = builder.Build();

            // Begin background sync.
            app.Services.GetRequiredService<AutoSyncService>().Start();

            return app;
        }
    }
}
