/*
 * Renders a fixed heading and a short apology message at the /not-found route inside MainLayout,
 * with no state, parameters or events.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mirelin.Maui.Components.Layout;

namespace Mirelin.Maui.Components.Pages
{
    [Layout(typeof(MainLayout))]
    [Route("/not-found")]
    public class NotFound : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Not Found</h3>\n");
            builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
        }
    }
}
