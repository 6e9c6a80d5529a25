/*
 * Bare layout that renders only the page Body inside a mirelin-print-layout div, after
 * OnInitialized has sent unauthenticated users to /login.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Components.Layout
{
    public class PrintLayout : LayoutComponentBase
    {
        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private AuthSession AuthSession { get; set; } = default!;

        private bool _ready = false;

        protected override void OnInitialized()
        {
            if (!AuthSession.IsAuthenticated)
            {
                Navigation.NavigateTo("/login", forceLoad: false, replace: true);
                return;
            }

            // Set only once the auth check passes; a redirected instance keeps it false and
            // renders nothing.
            _ready = true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Output depends only on _ready, and authentication is not checked again here, so once
            // initialization succeeded the content keeps rendering.
            if (_ready)
            {
                // No sidebar or header chrome — just the page content, clean for printing
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mirelin-print-layout");
                __builder.AddContent(2, Body);
                __builder.CloseElement();
            }
        }
    }
}
