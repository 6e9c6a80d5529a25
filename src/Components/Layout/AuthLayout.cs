using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Mirelin.Maui.Components.Layout
{
	/// <summary>
	/// Minimal layout for authentication pages.
	/// No sidebar - shows only the auth page content.
	/// </summary>
	public class AuthLayout : LayoutComponentBase
	{
		/// <summary>
		/// Renders Body directly, so pages using this layout get no surrounding markup or sidebar.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence 0 is the only frame; Body is null until a page is routed.
			builder.AddContent(0, Body);
		}
	}
}
