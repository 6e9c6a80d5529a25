/*
 * Brings the component, authorization, forms, routing, web, virtualization and JS interop
 * namespaces into scope; the class holds no state and its Execute method is empty.
 */
using global::Microsoft.AspNetCore.Components;
using global::Microsoft.AspNetCore.Components.Authorization;
using global::Microsoft.AspNetCore.Components.Forms;
using global::Microsoft.AspNetCore.Components.Routing;
using global::Microsoft.AspNetCore.Components.Web;
using global::Microsoft.AspNetCore.Components.Web.Virtualization;
using global::Microsoft.JSInterop;

namespace Mirelin.Maui.Components;

public partial class _Imports
{
    protected void Execute()
    {
    }
}
