/*
 * Renders the first-launch terms overlay: a full-screen backdrop holding a card with the terms
 * text, an optional warning line, and Agree and Decline buttons wired to Accept and Decline in the
 * other half of this partial class. Only _visible decides whether the overlay appears. The style
 * block is emitted on every render, shown or not, so the gate's CSS classes stay defined in the
 * page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

#pragma warning disable 219, 414

namespace Mirelin.Maui.Components
{
    public partial class TermsAndConditionsGate : ComponentBase
    {
        /// <summary>
        /// Warning text shown between the terms and the buttons; an empty or whitespace-only value
        /// renders no alert at all.
        /// </summary>
        private string _errorMessage = string.Empty;

        #pragma warning disable 1998
        /// <summary>
        /// The numeric first argument of each builder call is a sequence number that the renderer
        /// uses to match old and new trees when diffing. Each source position therefore keeps a
        /// fixed number, and the conditional block and the trailing style use distinct numbers
        /// whether or not the overlay is rendered.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // _visible is set from the device's acceptance flag in OnInitialized and cleared by
            // Accept; while it is false, nothing but the style block below is emitted.
            if (_visible)
            {
                // The backdrop uses fixed positioning with inset 0, so it covers the whole window
                // and whatever routed page sits behind it, blocking clicks until the overlay is
                // removed.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "dravovo-pos-terms-backdrop");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "dravovo-pos-terms-card");
                // AddMarkupContent inserts these strings as raw HTML rather than escaped text,
                // which is why the entity &amp; appears in the heading and button label.
                __builder.AddMarkupContent(4, "<div class=\"dravovo-pos-terms-icon\"><i class=\"ti ti-file-text\"></i></div>\n\n            ");
                __builder.AddMarkupContent(5, "<div class=\"text-uppercase text-primary fw-semibold small mb-1\">\n                Before you start\n            </div>\n\n            ");
                __builder.AddMarkupContent(6, "<h4 class=\"mb-3\">\n                Terms &amp; Conditions\n            </h4>\n\n            ");
                // The terms body scrolls on its own: the card is a flex column capped at min(88vh,
                // 720px) and this block has overflow-y auto, so long text scrolls while the
                // heading and buttons stay in view.
                __builder.AddMarkupContent(7, "<div class=\"dravovo-pos-terms-body\"><p>\n                    Please read and accept the following before using Dravovo POS.\n                    <strong>                       \n                        By accepting these Terms & Conditions, you agree to use Dravovo POS\n                        responsibly and in accordance with these terms.\n                    </strong></p>\n\n                <h6>1. Acceptance of Terms</h6>\n                <p>\n                    By using Dravovo POS, you agree to these Terms & Conditions and confirm\n                    that you have the authority to use this application for your business\n                    operations. If you do not agree with these terms, you should stop using\n                    the application.\n                </p>\n\n                <h6>2. Offline Data Storage</h6>\n                <p>\n                    Dravovo POS is designed with offline capabilities. The application stores\n                    business data such as products, inventory, sales, purchases, and related\n                    records locally on your device to allow uninterrupted operation without\n                    an active internet connection.\n                </p>\n\n                <h6>3. Data Synchronization</h6>\n                <p>\n                    When an internet connection is available, Dravovo POS allows synchronization\n                    of local data with the connected Dravovo POS server. Users are responsible\n                    for ensuring that synchronization is completed properly and that devices\n                    are connected to the correct account.\n                </p>\n\n                <h6>4. Business Data Responsibility</h6>\n                <p>\n                    Users are responsible for maintaining accurate business information,\n                    including product details, pricing, stock quantities, customer records,\n                    supplier information, and financial transactions entered into Dravovo POS.\n                </p>\n\n                <h6>5. Local Device Security</h6>\n                <p>\n                    Users are responsible for keeping their devices secure and protecting\n                    their login credentials. Dravovo POS is not responsible for unauthorized\n                    access caused by improper device security or sharing of account details.\n                </p>\n\n                <h6>6. Application Updates</h6>\n                <p>\n                    Dravovo POS may provide updates to improve performance, security, features,\n                    and reliability. Updates are designed to preserve existing business data,\n                    including offline records and pending synchronization information.\n                </p>\n\n                <h6>7. Acceptable Usage</h6>\n                <p>\n                    Users agree not to misuse Dravovo POS, attempt unauthorized access,\n                    reverse engineer the application, or use the service for illegal\n                    activities.\n                </p>\n\n                <h6>8. Service Availability</h6>\n                <p>\n                    Dravovo POS aims to provide reliable service; however, temporary issues\n                    may occur due to device problems, network limitations, server maintenance,\n                    or other technical reasons.\n                </p>\n\n                <h6>9. Changes to Terms</h6>\n                <p>\n                    These Terms & Conditions may be updated periodically to reflect changes\n                    in Dravovo POS features, security requirements, or business policies.\n                    Continued use of the application after updates means you accept the\n                    revised terms.\n                </p></div>");
                if (!string.IsNullOrWhiteSpace(_errorMessage))
                {
                    __builder.OpenElement(8, "div");
                    __builder.AddAttribute(9, "class", "alert alert-warning mt-3 mb-0 py-2");
 // AddContent writes the message as HTML-encoded text, unlike the markup blocks above.
 __builder.AddContent(10, _errorMessage);
                    __builder.CloseElement();
                }
                __builder.OpenElement(11, "div");
                __builder.AddAttribute(12, "class", "d-flex flex-wrap gap-2 mt-4");
                __builder.OpenElement(13, "button");
                __builder.AddAttribute(14, "type", "button");
                __builder.AddAttribute(15, "class", "btn btn-primary");
                // Creating the callback with this as receiver makes the component re-render after
                // Accept returns, so Accept only has to clear _visible for the overlay to
                // disappear.
                __builder.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
Accept
                ));
                __builder.AddMarkupContent(17, "<i class=\"ti ti-check me-1\"></i>\n                    ");
                __builder.AddMarkupContent(18, "<span>I Agree, Continue</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(19, "\n\n                ");
                __builder.OpenElement(20, "button");
                __builder.AddAttribute(21, "type", "button");
                __builder.AddAttribute(22, "class", "btn btn-light");
                // Decline leaves _visible untouched and asks the running MAUI application to quit;
                // if there is no current application, the click has no effect and the overlay
                // stays.
                __builder.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
Decline
                ));
                __builder.AddMarkupContent(24, "\n                    Decline &amp; Close\n                ");
                __builder.CloseElement();
                // These three closes end, in order, the button row, the card and the backdrop
                // opened at the top of the block; the open and close calls must stay balanced or
                // the tree is malformed.
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Rendered outside the if, with its own sequence number, so the stylesheet stays in
            // the page after acceptance; the rules are plain global CSS and apply to any element
            // using these class names. Below 576px wide, the card padding drops from 24px to 20px.
            __builder.AddMarkupContent(25, "<style>\n    .dravovo-pos-terms-backdrop {\n        position: fixed;\n        inset: 0;\n        /* Sits above AppUpdateGate (z-index 20000) so, on the rare first\n           launch where an update is ALSO available, Terms must be accepted\n           before the update prompt can be interacted with. */\n        z-index: 20500;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        padding: 20px;\n        background: rgba(15, 23, 42, .68);\n        backdrop-filter: blur(4px);\n    }\n\n    .dravovo-pos-terms-card {\n        width: min(100%, 640px);\n        max-height: min(88vh, 720px);\n        display: flex;\n        flex-direction: column;\n        padding: 24px;\n        border-radius: 18px;\n        background: #fff;\n        box-shadow: 0 24px 70px rgba(15, 23, 42, .28);\n    }\n\n    .dravovo-pos-terms-icon {\n        width: 54px;\n        height: 54px;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        border-radius: 16px;\n        background: rgba(93, 135, 255, .12);\n        color: #5d87ff;\n        font-size: 26px;\n        margin-bottom: 12px;\n    }\n\n    .dravovo-pos-terms-body {\n        overflow-y: auto;\n        padding-right: 6px;\n        border-top: 1px solid rgba(148, 163, 184, .22);\n        border-bottom: 1px solid rgba(148, 163, 184, .22);\n        padding-top: 12px;\n        padding-bottom: 12px;\n        color: #334155;\n        font-size: .92rem;\n    }\n\n        .dravovo-pos-terms-body h6 {\n            margin-top: 14px;\n            margin-bottom: 4px;\n            font-weight: 700;\n        }\n\n        .dravovo-pos-terms-body h6:first-child {\n            margin-top: 0;\n        }\n\n    @media (max-width: 575.98px) {\n        .dravovo-pos-terms-card {\n            padding: 20px;\n        }\n    }\n</style>");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 219, 414
