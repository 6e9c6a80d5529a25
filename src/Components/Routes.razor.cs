/*
 * Lays out the root of the UI. The update gate and the terms gate render first, as siblings of the
 * Router, so their overlays sit over whichever page is routed. The Router finds pages by their
 * route templates in the MauiProgram assembly and shows Pages.NotFound for any path that no route
 * matches.
 */
using Microsoft.AspNetCore.Components;
namespace Mirelin.Maui.Components;
public class Routes : ComponentBase
{

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<AppUpdateGate>(0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1, "\n");
        __builder.OpenComponent<TermsAndConditionsGate>(2);
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(4);
        __builder.AddComponentParameter(5, "AppAssembly", (
typeof(MauiProgram).Assembly
        ));
        __builder.AddComponentParameter(6, "NotFoundPage", (
typeof(Pages.NotFound)
        ));
        // For a matched route, RouteView renders the page inside MainLayout unless the page sets
        // its own layout. FocusOnNavigate then moves focus to the first element matching h1 after
        // each navigation.
        __builder.AddAttribute(7, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(8);
            __builder2.AddComponentParameter(9, "RouteData", (
routeData
            ));
            __builder2.AddComponentParameter(10, "DefaultLayout", (
typeof(Layout.MainLayout)
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(11, "\n        ");
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(12);
            __builder2.AddComponentParameter(13, "RouteData", (
routeData
            ));
            __builder2.AddComponentParameter(14, "Selector", "h1");
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
