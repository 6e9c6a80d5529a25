/*
 * Full-width layout with no sidebar or header that sends unauthenticated users to /login in
 * OnInitialized and otherwise wraps Body in a single mirelin-pos-layout div.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Components.Layout
{
    public class PosLayout : LayoutComponentBase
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

            _ready = true;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Both _ready and a fresh IsAuthenticated check must hold, so the body disappears if
            // the session ends after initialization.
            if (_ready && AuthSession.IsAuthenticated)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "mirelin-pos-layout");
                __builder.AddContent(2, Body);
                __builder.CloseElement();
            }

            // The style block sits outside the check, so it is emitted on every render, even when
            // the body is hidden.
            __builder.AddMarkupContent(3, "<style>\r\n\r\n    .mirelin-pos-layout {\r\n        width: 100%;\r\n        min-height: 100vh;\r\n        background-color: #FAFBFE;\r\n        overflow-x: hidden;\r\n    }\r\n\r\n</style>");
        }
    }
}
