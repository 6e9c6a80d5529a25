/*
 * Renders the signed-in application frame, with a sidebar, a backdrop and a header around the
 * routed page, and shows nothing when the session is not authenticated. OnInitialized checks
 * AuthSession once and, when not signed in, sends the user to /login and leaves _ready false.
 * Header's toggle callback and the Sidebar and backdrop close callbacks all change _sidebarToggled
 * on this component, which triggers a re-render that updates the wrapper class.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Components.Layout
{
    public class MainLayout : LayoutComponentBase
    {
        /// <summary>
        /// Attribute name added with no value to every element this layout emits, so all of them
        /// carry the same marker.
        /// </summary>
        private const string ScopeAttribute = "b-mrz3q685pm";

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private AuthSession AuthSession { get; set; } = default!;

        private bool _ready = false;
        /// <summary>
        /// Drives the maui-sidebar-toggled class on the wrapper; it starts false, so the first
        /// render has no toggle class.
        /// </summary>
        private bool _sidebarToggled = false;

        protected override void OnInitialized()
        {
            if (!AuthSession.IsAuthenticated)
            {
                // replace: true swaps the current history entry, so going back does not land on
                // the guarded page again.
                Navigation.NavigateTo("/login", forceLoad: false, replace: true);
                return;
            }

            _ready = true;
        }

        private Task ToggleSidebarAsync()
        {
            // Flips the state, so a second Header click undoes the first.
            _sidebarToggled = !_sidebarToggled;
            return Task.CompletedTask;
        }

        private Task CloseSidebarAsync()
        {
            _sidebarToggled = false;
            return Task.CompletedTask;
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // IsAuthenticated is checked again on each render, so if the session ends later the
            // layout renders nothing rather than stale chrome.
            if (_ready && AuthSession.IsAuthenticated)
            {
                // Example: when toggled this gives "page-wrapper maui-sidebar-toggled"; otherwise
                // it gives "page-wrapper " with a trailing space.
                var wrapperClass = "page-wrapper " + (_sidebarToggled ? "maui-sidebar-toggled" : "");

                // Sequence numbers must stay fixed and unique per source position so the
                // renderer's diff can match elements across renders; keep them so when adding or
                // moving elements.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", wrapperClass);
                __builder.AddAttribute(2, "id", "main-wrapper");
                __builder.AddAttribute(3, "data-layout", "vertical");
                __builder.AddAttribute(4, "data-sidebartype", "full");
                __builder.AddAttribute(5, "data-sidebar-position", "fixed");
                __builder.AddAttribute(6, "data-header-position", "fixed");
                __builder.AddAttribute(7, ScopeAttribute);

                __builder.OpenComponent<Sidebar>(8);
                __builder.AddComponentParameter(9, "OnClose", EventCallback.Factory.Create(this, CloseSidebarAsync));
                __builder.CloseComponent();
                __builder.AddMarkupContent(10, "\r\n\r\n        ");

                __builder.OpenElement(11, "div");
                __builder.AddAttribute(12, "class", "maui-sidebar-backdrop");
                // The backdrop only closes and never toggles, so clicking it cannot reopen the
                // sidebar.
                __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSidebarAsync));
                __builder.AddAttribute(14, ScopeAttribute);
                __builder.CloseElement();
                __builder.AddMarkupContent(15, "\r\n\r\n        ");

                __builder.OpenElement(16, "div");
                __builder.AddAttribute(17, "class", "body-wrapper");
                __builder.AddAttribute(18, ScopeAttribute);

                __builder.OpenComponent<Header>(19);
                __builder.AddComponentParameter(20, "OnSidebarToggle", EventCallback.Factory.Create(this, ToggleSidebarAsync));
                __builder.CloseComponent();
                __builder.AddMarkupContent(21, "\r\n\r\n            ");

                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "container-fluid maui-page-content");
                __builder.AddAttribute(24, ScopeAttribute);
                // Body is the routed page's content, supplied by LayoutComponentBase.
                __builder.AddContent(25, Body);
                __builder.CloseElement();

                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }
}
