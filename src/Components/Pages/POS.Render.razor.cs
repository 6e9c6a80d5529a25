/*
 * Builds the whole point-of-sale screen by hand with RenderTreeBuilder rather than Razor markup.
 * The screen has a top bar for customer, store and product search, a cart table with totals and
 * Hold, Reset and Pay Now buttons, and a category-filtered product grid. Every value shown is read
 * from fields and helpers of the POS component. Buttons and inputs that react are wired back to
 * its handlers through the OnClickCallback and OnChangeCallback wrappers, so each handled event
 * re-renders the page. Overlay dialogs are emitted only while their _show flags are set. A
 * constant stylesheet string is appended after the page container on every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mirelin.Maui.Models.Pos;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Mirelin.Maui.Components.Pages
{
    public partial class POS : ComponentBase, IDisposable
    {
        /// <summary>
        /// The renderer's diff matches frames between renders by the sequence numbers given here,
        /// so each source position keeps one fixed literal. Frames emitted inside loops reuse the
        /// same numbers on every pass, which is why repeated rows call SetKey to tell siblings
        /// apart. Emission order is DOM order: page title, hidden shortcut buttons, top bar, the
        /// cart/catalog row, any open dialogs, and finally the style block.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle receives its text through its ChildContent parameter, so the title is
            // passed as a RenderFragment. That fragment runs on its own builder, which is why its
            // content starts at sequence 2 and the outer level continues at 3.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddContent(2, "POS | Point of Sale")));
            builder.CloseComponent();

            // The pos-page div wraps the layout and every dialog; it is closed only after the last
            // modal check. The CSS gives it a full-viewport minimum height and a light background,
            // and removes its focus outline.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "pos-page");

            // Hidden shortcut targets, clicked from JavaScript
            builder.OpenElement(5, "button");
            // These ids are the only handle script has on the buttons. AddAttribute with a name
            // and no value adds a present boolean attribute, so the buttons render as hidden and
            // take no space. A programmatic click still raises their onclick handlers.
            builder.AddAttribute(6, "id", "posShortcutDiscount");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "hidden");
            // The strings "Discount" and "Tax" are the same ones the pencil icons in the cart
            // footer pass to OpenSummaryEdit. A shortcut and a pencil click therefore lead into
            // the same call.
            builder.AddAttribute(9, "onclick", OnClickCallback(() => OpenSummaryEdit("Discount")));
            builder.CloseElement();

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "id", "posShortcutTax");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "hidden");
            builder.AddAttribute(14, "onclick", OnClickCallback(() => OpenSummaryEdit("Tax")));
            builder.CloseElement();

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "id", "posShortcutPayment");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "hidden");
            // OpenPaymentModal is passed as a method group, so the OnClickCallback overload is
            // chosen by its return type. The same handler sits behind the Payment Method pencil in
            // the cart footer.
            builder.AddAttribute(19, "onclick", OnClickCallback(OpenPaymentModal));
            builder.CloseElement();

            // The fluid container holds only the top bar and the cart/catalog row. Dialogs are
            // emitted after it closes, so they sit beside it inside pos-page rather than within
            // the grid.
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "container-fluid");

            RenderTopBar(builder);

            // On medium and wider screens, Bootstrap's twelve-column row places the cart column
            // (col-md-4) beside the catalog column (col-md-8). On narrower screens both stack at
            // full width, cart first.
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "row");
            RenderCart(builder);
            RenderCatalog(builder);
            builder.CloseElement();

            // Closes the container-fluid opened for the top bar and row. The dialogs below must
            // stay outside it so their fixed backdrops are not nested in the grid.
            builder.CloseElement();

            // Every dialog uses a fixed .pos-modal-backdrop with the same z-index of 5000. When
            // two are open together, the one emitted later in this sequence paints on top. For
            // example, the delete confirmation is emitted after recent sales, so it covers the
            // recent sales list rather than hiding behind it.
            if (_showSummaryEdit)
            {
                RenderSummaryEditModal(builder);
            }

            // The cart-line dialog needs both the flag and a non-null _editingLine. The line is
            // passed in as a parameter so every field of the dialog reads the same reference
            // during this render. If the flag is set while the line is null, nothing is drawn.
            if (_showCartEdit && _editingLine != null)
            {
                RenderCartEditModal(builder, _editingLine);
            }

            if (_showHeldInvoices)
            {
                RenderHeldInvoicesModal(builder);
            }

            if (_showRecentSales)
            {
                RenderRecentSalesModal(builder);
            }

            if (_showPaymentModal)
            {
                RenderPaymentModal(builder);
            }

            if (_showReceipt)
            {
                RenderReceiptModal(builder);
            }

            if (_showAddCustomer)
            {
                RenderAddCustomerModal(builder);
            }

            // The delete confirmation needs a chosen sale as well as the flag. With
            // _showDeleteConfirm true but _saleToDelete null, no dialog appears and no Cancel
            // button exists to clear the flag.
            if (_showDeleteConfirm && _saleToDelete != null)
            {
                RenderDeleteConfirmModal(builder);
            }

            // Closes pos-page. Every dialog emitted above is therefore a descendant of it, which
            // the pos-page scoped CSS rules such as .pos-page .form-select rely on.
            builder.CloseElement();

            // The same constant markup is added on every render. The diff finds the text unchanged
            // and leaves the style element alone, so it is written to the DOM only once per page
            // instance.
            builder.AddMarkupContent(24, PosPageStyles);
        }

        // =====================================================
        // TOP BAR: customer, store, search and actions
        // =====================================================

        private void RenderTopBar(RenderTreeBuilder builder)
        {
            // Builds one Bootstrap row of three columns, sized 2, 2 and 8 of twelve from the md
            // breakpoint and 6, 6 and 12 below it. The columns hold the customer picker, the store
            // picker, and the search box followed by the action buttons. Its sequence numbers run
            // 100 to 261, plus 1523 to 1530 for the fullscreen button; none of them is used
            // elsewhere on the page.
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "row py-3 align-items-center");

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "col-6 col-md-2 d-flex align-items-center");

            // The pos-top-select group joins the customer dropdown and the add button into one
            // control. In the CSS, .pos-top-select .pos-add-customer-btn (two classes) outranks
            // the later single-class .pos-add-customer-btn rule, even though both use !important.
            // So the button keeps square left corners next to the dropdown's rounded left edge.
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "input-group pos-top-select");

            // This input is hidden with d-none, so a user cannot type into it. Its value reaches
            // CustomerSearchChangedAsync only when script sets the value and also dispatches an
            // input event, because assigning .value alone raises no event. oninput fires on each
            // change rather than on commit.
            builder.OpenElement(106, "input");
            builder.AddAttribute(107, "id", "posCustomerSearchBridge");
            builder.AddAttribute(108, "type", "text");
            builder.AddAttribute(109, "class", "d-none");
            builder.AddAttribute(110, "value", _customerSearch);
            builder.AddAttribute(111, "oninput", OnChangeCallback(CustomerSearchChangedAsync));
            builder.CloseElement();

            // The dropdown points at the bridge input by id through data-search-input-id; the two
            // elements are linked only by that string. Whenever the cart holds at least one line,
            // the disabled attribute is rendered and the customer cannot be changed. With an empty
            // cart the attribute is omitted entirely.
            builder.OpenElement(112, "select");
            builder.AddAttribute(113, "id", "customerDropdown");
            builder.AddAttribute(114, "class", "form-select select2-dropdown");
            builder.AddAttribute(115, "data-search-input-id", "posCustomerSearchBridge");
            builder.AddAttribute(116, "disabled", _cart.Count > 0);
            // The binder parses the posted string into _customerId's type and assigns it.
            // SetUpdatesAttributeName marks value as the attribute this event changes. The next
            // render then compares against what the browser shows and writes _customerId back if
            // the two differ. That call must directly follow the onchange attribute it applies to.
            builder.AddAttribute(117, "value", BindConverter.FormatValue(_customerId));
            builder.AddAttribute(118, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _customerId = value,
                _customerId));
            builder.SetUpdatesAttributeName("value");

            // Each option is keyed by the customer's ServerId, so a reordered or filtered list
            // moves existing option elements instead of rewriting them. Two customers with the
            // same ServerId would make the diff throw, because sibling keys must be distinct. The
            // text reads as "Name (Phone)", with each part HTML-encoded.
            foreach (var customer in _customers)
            {
                builder.OpenElement(119, "option");
                builder.AddAttribute(120, "value", customer.ServerId);
                builder.SetKey(customer.ServerId);
                builder.AddContent(121, customer.Name);
                builder.AddContent(122, " (");
                builder.AddContent(123, customer.PhoneNumber);
                builder.AddContent(124, ")");
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(125, "button");
            builder.AddAttribute(126, "type", "button");
            builder.AddAttribute(127, "class", "btn btn-outline-primary pos-add-customer-btn");
            builder.AddAttribute(128, "title", "Add New Customer");
            builder.AddAttribute(129, "onclick", OnClickCallback(OpenAddCustomer));
            builder.AddMarkupContent(130, "<i class=\"bi bi-person-plus\"></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // The store column repeats the customer column's pattern of a hidden bridge input plus
            // a dropdown. It has no add button and does not sit in an input-group.
            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "col-6 col-md-2 d-flex align-items-center");

            // The same bridge arrangement as the customer search: StoreSearchChangedAsync runs
            // only when script writes this hidden input's value and raises an input event.
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "id", "posStoreSearchBridge");
            builder.AddAttribute(135, "type", "text");
            builder.AddAttribute(136, "class", "d-none");
            builder.AddAttribute(137, "value", _storeSearch);
            builder.AddAttribute(138, "oninput", OnChangeCallback(StoreSearchChangedAsync));
            builder.CloseElement();

            // Store changes go through StoreChangedAsync, which receives the raw ChangeEventArgs,
            // instead of a binder. For that reason no SetUpdatesAttributeName call follows. The
            // dropdown is locked under the same rule as the customer picker: any line in the cart
            // disables it.
            builder.OpenElement(139, "select");
            builder.AddAttribute(140, "id", "storeDropdown");
            builder.AddAttribute(141, "class", "form-select select2-dropdown");
            builder.AddAttribute(142, "data-search-input-id", "posStoreSearchBridge");
            builder.AddAttribute(143, "value", _storeId);
            builder.AddAttribute(144, "onchange", OnChangeCallback(StoreChangedAsync));
            builder.AddAttribute(145, "disabled", _cart.Count > 0);

            // The placeholder carries value "0", so a _storeId of 0 selects "Select Store". Any
            // store whose ServerId were 0 would share that value with the placeholder.
            builder.OpenElement(146, "option");
            builder.AddAttribute(147, "value", "0");
            builder.AddMarkupContent(148, "Select Store");
            builder.CloseElement();

            // Store options are keyed by ServerId, like the customers. Duplicate ids would break
            // the diff in the same way.
            foreach (var store in _stores)
            {
                builder.OpenElement(149, "option");
                builder.AddAttribute(150, "value", store.ServerId);
                builder.SetKey(store.ServerId);
                builder.AddContent(151, store.StoreName);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // The search box and the action buttons share this column. search-wrapper grows to
            // fill whatever width the fixed 38-pixel buttons of pos-top-actions leave free.
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "col-12 col-md-8 d-flex align-items-center");

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "search-wrapper");

            builder.OpenElement(156, "div");
            builder.AddAttribute(157, "class", "search-input-group");

            // text-uppercase is only a CSS text-transform: the field shows capitals while
            // _searchText keeps the typed case. In barcode mode the extra class gives a green
            // border and background. The class string ends in a space when the mode is off, which
            // the browser ignores.
            builder.OpenElement(158, "input");
            builder.AddAttribute(159, "id", "autocompleteTextbox");
            builder.AddAttribute(160, "class", "form-control text-uppercase " + (_barcodeMode ? "barcode-mode-input" : ""));
            builder.AddAttribute(161, "autocomplete", "off");
            builder.AddAttribute(162, "value", _searchText);
            // oninput calls SearchInputAsync on every keystroke. SetUpdatesAttributeName must stay
            // directly after it: moved below onkeydown, it would attach to the key handler
            // instead, and the value would no longer be reconciled with _searchText after each
            // input event.
            builder.AddAttribute(163, "oninput", OnChangeCallback(SearchInputAsync));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(164, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyDownAsync));
            builder.AddAttribute(165, "placeholder", SearchPlaceholder);
            // The reference is filled in only after this element reaches the DOM. During the first
            // BuildRenderTree, _searchInputRef still holds its default value, and it becomes
            // usable from the after-render phase onward.
            builder.AddElementReferenceCapture(166, reference => _searchInputRef = reference);
            builder.CloseElement();

            // The clear button appears only for non-whitespace text. For example, a field
            // containing just spaces shows no clear button even though it is not empty. Both this
            // button and the banner's Clear call ClearSearchAsync.
            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                builder.OpenElement(167, "button");
                builder.AddAttribute(168, "id", "clearSearchBtn");
                builder.AddAttribute(169, "type", "button");
                builder.AddAttribute(170, "style", "display:block");
                builder.AddAttribute(171, "title", "Clear search");
                builder.AddAttribute(172, "onclick", OnClickCallback(ClearSearchAsync));
                builder.AddMarkupContent(173, "<i class=\"bi bi-x-lg\"></i>");
                builder.CloseElement();
            }

            // The class, tooltip and icon all follow _barcodeMode. When active, the CSS turns the
            // button solid green with a pulsing shadow. The "Barcode" label span is hidden below
            // 992 pixels of width and shown inline above it, leaving only the icon on narrow
            // screens.
            builder.OpenElement(174, "button");
            builder.AddAttribute(175, "id", "barcodeModeBtn");
            builder.AddAttribute(176, "type", "button");
            builder.AddAttribute(177, "class", _barcodeMode ? "barcode-active" : "");
            builder.AddAttribute(178, "title", _barcodeMode ? "Barcode mode ON" : "Switch to barcode scanner mode");
            builder.AddAttribute(179, "onclick", OnClickCallback(ToggleBarcodeMode));

            builder.OpenElement(180, "i");
            builder.AddAttribute(181, "class", "bi " + (_barcodeMode ? "bi-upc" : "bi-upc-scan"));
            builder.CloseElement();

            builder.AddMarkupContent(182, "<span class=\"btn-label\">Barcode</span>");
            builder.CloseElement();

            builder.CloseElement();

            // The spinner is absolutely positioned inside search-wrapper, which is relatively
            // positioned. At right:105px and vertically centred, it sits over the text field just
            // left of the buttons. pointer-events:none lets clicks pass through to the input.
            if (_isSearching)
            {
                builder.AddMarkupContent(183, "<span id=\"searchSpinner\" style=\"display:block\"><i class=\"bi bi-hourglass-split\"></i> Searching…</span>");
            }

            builder.CloseElement();

            // The actions block is a sibling of search-wrapper in the same flex column. Its
            // buttons are forced by CSS to 38 by 38 pixels so they line up with the 38-pixel input
            // height.
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "class", "d-flex align-items-center pos-top-actions");

            // The badge shows the length of _heldInvoices and is drawn even when that is 0. The
            // same list drives the held invoices dialog, so the badge and the dialog always agree
            // on the count within one render.
            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "id", "holdInvoiceListBtn");
            builder.AddAttribute(188, "type", "button");
            builder.AddAttribute(189, "class", "btn btn-danger rounded d-flex align-items-center justify-content-center position-relative me-2");
            builder.AddAttribute(190, "title", "Held Invoices");
            builder.AddAttribute(191, "aria-label", "Held Invoices");
            builder.AddAttribute(192, "onclick", OnClickCallback(OpenHeldInvoices));
            builder.AddMarkupContent(193, "<i class=\"bi bi-justify\"></i>");

            builder.OpenElement(194, "span");
            builder.AddAttribute(195, "id", "holdInvoiceCount");
            builder.AddAttribute(196, "class", "position-absolute top-0 start-100 translate-middle badge rounded-pill bg-dark");
            builder.AddContent(197, _heldInvoices.Count);
            builder.CloseElement();

            builder.CloseElement();

            // Opening recent sales goes through an async handler. Because the callback is created
            // with this component as receiver, the page re-renders once when the handler first
            // yields and again when it completes.
            builder.OpenElement(198, "button");
            builder.AddAttribute(199, "id", "recentSalesButton");
            builder.AddAttribute(200, "type", "button");
            builder.AddAttribute(201, "class", "btn btn-info rounded d-flex align-items-center justify-content-center me-2");
            builder.AddAttribute(202, "title", "Recent Sales");
            builder.AddAttribute(203, "aria-label", "Recent Sales");
            builder.AddAttribute(204, "onclick", OnClickCallback(OpenRecentSalesAsync));
            builder.AddMarkupContent(205, "<i class=\"bi bi-file-text\"></i>");
            builder.CloseElement();

            // The fullscreen button uses sequence numbers 1523 to 1530. They are unused everywhere
            // else on the page, so its frames never collide with those of the surrounding top-bar
            // elements.
            builder.OpenElement(1523, "button");
            builder.AddAttribute(1524, "id", "fullscreenButton");
            builder.AddAttribute(1525, "type", "button");
            builder.AddAttribute(1526, "class", "btn btn-secondary rounded d-flex align-items-center justify-content-center me-2");
            builder.AddAttribute(1527, "title", "Fullscreen");
            builder.AddAttribute(1528, "aria-label", "Fullscreen");
            builder.AddAttribute(1529, "onclick", OnClickCallback(ToggleFullscreenAsync));
            builder.AddMarkupContent(1530, "<i class=\"bi bi-arrows-fullscreen\"></i>");
            builder.CloseElement();

            // The menu below is always in the DOM. The CSS hides .profile-menu and shows it only
            // under .user-profile-dropdown.active, so _profileMenuOpen alone decides visibility
            // and ToggleProfileMenu needs no other DOM work.
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "class", "user-profile-dropdown " + (_profileMenuOpen ? "active" : ""));

            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", "profile-btn");
            builder.AddAttribute(210, "id", "profileButton");
            builder.AddAttribute(211, "type", "button");
            builder.AddAttribute(212, "title", "User Profile");
            builder.AddAttribute(213, "aria-label", "User Profile");
            builder.AddAttribute(214, "onclick", OnClickCallback(ToggleProfileMenu));

            // The small button avatar and the large menu avatar both read ProfileAvatar, so a
            // single value drives both images.
            builder.OpenElement(215, "img");
            builder.AddAttribute(216, "src", ProfileAvatar);
            builder.AddAttribute(217, "alt", "User Avatar");
            builder.AddAttribute(218, "class", "profile-avatar");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "profile-menu");
            builder.AddAttribute(221, "id", "profileMenu");

            builder.OpenElement(222, "div");
            builder.AddAttribute(223, "class", "profile-header text-center");

            builder.OpenElement(224, "img");
            builder.AddAttribute(225, "src", ProfileAvatar);
            builder.AddAttribute(226, "alt", "User Avatar");
            builder.AddAttribute(227, "class", "profile-avatar-lg mb-2");
            builder.CloseElement();

            // The name, role and email go through AddContent and are HTML-encoded. The labels
            // beside them are fixed markup.
            builder.OpenElement(228, "h4");
            builder.AddAttribute(229, "class", "mb-0");
            builder.AddContent(230, ProfileFullName);
            builder.CloseElement();

            builder.OpenElement(231, "p");
            builder.AddAttribute(232, "class", "mb-1 small text-muted");
            builder.AddMarkupContent(233, "<strong>Role:</strong> ");
            builder.AddContent(234, ProfileRole);
            builder.CloseElement();

            builder.OpenElement(235, "p");
            builder.AddAttribute(236, "class", "small");
            builder.AddMarkupContent(237, "<i class=\"bi bi-envelope\"></i> ");
            builder.AddContent(238, ProfileEmail);
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(239, "<hr>");

            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "profile-links");
            builder.AddMarkupContent(242,
                "<button type=\"button\" class=\"profile-link profile-link-button\" disabled><i class=\"bi bi-person\"></i> My Profile</button>" +
                "<button type=\"button\" class=\"profile-link profile-link-button\" disabled><i class=\"bi bi-gear\"></i> Account Settings</button>");

            // Back to Home is a real button wired to BackToApp. &nbsp; between the words keeps the
            // label on one line in the 300-pixel menu.
            builder.OpenElement(243, "button");
            builder.AddAttribute(244, "type", "button");
            builder.AddAttribute(245, "class", "profile-link profile-link-button");
            builder.AddAttribute(246, "onclick", OnClickCallback(BackToApp));
            builder.AddMarkupContent(247, "<i class=\"bi bi-arrow-left-circle\"></i> Back&nbsp;to&nbsp;Home");
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(248, "div");
            builder.AddAttribute(249, "class", "px-3 pb-3 pt-1");

            // Logout is reachable from two places, this full-width menu button and the sign-out
            // icon beside the avatar. Both call the same handler.
            builder.OpenElement(250, "button");
            builder.AddAttribute(251, "type", "button");
            builder.AddAttribute(252, "class", "btn btn-outline-primary w-100");
            builder.AddAttribute(253, "onclick", OnClickCallback(Logout));
            builder.AddMarkupContent(254, "Log Out");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();

            // This sign-out icon sits inside user-profile-dropdown, after the menu. The
            // .user-profile-dropdown .btn-outline-danger rule sizes it to 38 pixels for that
            // reason.
            builder.OpenElement(255, "button");
            builder.AddAttribute(256, "type", "button");
            builder.AddAttribute(257, "class", "btn btn-outline-danger rounded d-flex align-items-center justify-content-center ms-2");
            builder.AddAttribute(258, "title", "Sign Out");
            builder.AddAttribute(259, "aria-label", "Sign Out");
            builder.AddAttribute(260, "onclick", OnClickCallback(Logout));
            builder.AddMarkupContent(261, "<i class=\"bi bi-box-arrow-right\"></i>");
            builder.CloseElement();

            // The closing chain ends, in order, the profile dropdown, pos-top-actions, the search
            // column and the row opened at the top of this method. Removing or adding an element
            // above without its matching close would shift every later element into the wrong
            // parent.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // CART
        // =====================================================

        private void RenderCart(RenderTreeBuilder builder)
        {
            // Builds the left column: a scrolling cart table above a fixed footer with totals and
            // buttons. The .cart card is a flex column 105 pixels shorter than the viewport. The
            // table area flexes and scrolls, while the footer does not shrink, so a long cart
            // scrolls without pushing Pay Now off screen.
            builder.OpenElement(300, "div");
            builder.AddAttribute(301, "class", "col-md-4");

            builder.OpenElement(302, "div");
            builder.AddAttribute(303, "class", "card cart");

            builder.OpenElement(304, "div");
            builder.AddAttribute(305, "class", "card-body-pos");

            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "table-responsive");

            // With an empty cart the table gets pos-cart-table-empty. A :has() rule in the CSS
            // then stretches the table, its body and the single placeholder row to the full height
            // of the scroll area, so the "Cart is empty" icon sits centred in the column.
            builder.OpenElement(308, "table");
            builder.AddAttribute(309, "class", "table table-hover text-center align-middle " + (_cart.Count == 0 ? "pos-cart-table-empty" : ""));
            builder.AddMarkupContent(310,
                "<thead><tr>" +
                "<th style=\"text-align:left\">Product</th>" +
                "<th style=\"text-align:center\">QTY</th>" +
                "<th width=\"10%\">Price</th>" +
                "<th width=\"10%\">Total</th>" +
                "<th width=\"2%\">Action</th>" +
                "</tr></thead>");

            builder.OpenElement(311, "tbody");
            builder.AddAttribute(312, "id", "cartTableBody");

            // The placeholder cell spans 5 columns, matching the five header cells. If a column is
            // added to the header, this colspan must grow with it. The foreach that follows simply
            // does nothing for an empty cart.
            if (_cart.Count == 0)
            {
                builder.AddMarkupContent(313,
                    "<tr class=\"pos-empty-cart-row\"><td colspan=\"5\"><div class=\"pos-empty-cart\">" +
                    "<i class=\"bi bi-cart3\"></i><span>Cart is empty</span></div></td></tr>");
            }

            // Rows are keyed by ProductId, so each product may appear in at most one cart line; a
            // repeated ProductId would make the diff throw on duplicate sibling keys. foreach
            // gives each iteration its own line variable, so every lambda below acts on its own
            // row's line.
            foreach (var line in _cart)
            {
                builder.OpenElement(314, "tr");
                builder.SetKey(line.ProductId);

                builder.OpenElement(315, "td");
                builder.AddAttribute(316, "style", "text-align:left");

                builder.OpenElement(317, "span");
                builder.AddAttribute(318, "class", "truncated-text");
                builder.AddAttribute(319, "title", line.ProductName);
                builder.AddContent(320, line.ProductName);
                builder.CloseElement();

                builder.OpenElement(321, "div");
                builder.AddAttribute(322, "class", "product-code");
                builder.AddContent(323, line.Code);
                builder.CloseElement();

                // The IMEI line is drawn only when SerialNumber has non-whitespace text. The same
                // test decides the IMEI line on the printed receipt.
                if (!string.IsNullOrWhiteSpace(line.SerialNumber))
                {
                    builder.OpenElement(324, "div");
                    builder.AddAttribute(325, "class", "product-code");
                    builder.AddMarkupContent(326, "IMEI: ");
                    builder.AddContent(327, line.SerialNumber);
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.OpenElement(328, "td");

                builder.OpenElement(329, "div");
                builder.AddAttribute(330, "class", "input-group flex-nowrap");

                // Decrease and increase pass the line object itself, not its index or id. They
                // therefore keep working if rows are reordered between render and click.
                builder.OpenElement(331, "button");
                builder.AddAttribute(332, "type", "button");
                builder.AddAttribute(333, "class", "btn btn-outline-secondary");
                builder.AddAttribute(334, "onclick", OnClickCallback(() => DecreaseQuantity(line)));
                builder.AddMarkupContent(335, "-");
                builder.CloseElement();

                // min, max and step are browser hints only. A typed value outside 1 to
                // AvailableQuantity still raises onchange, and UpdateCartQuantityAsync receives
                // the raw text in e.Value. onchange fires when the field is committed, not on
                // every keystroke.
                builder.OpenElement(336, "input");
                builder.AddAttribute(337, "type", "number");
                builder.AddAttribute(338, "class", "qty-input");
                builder.AddAttribute(339, "min", "1");
                builder.AddAttribute(340, "max", QuantityInputValue(line.AvailableQuantity));
                builder.AddAttribute(341, "step", "1");
                builder.AddAttribute(342, "value", QuantityInputValue(line.Quantity));
                builder.AddAttribute(343, "onchange", OnChangeCallback(e => UpdateCartQuantityAsync(line, e)));
                // The key comes from QuantityInputKey(line). Whenever it differs from the previous
                // render, the old input element is discarded and a new one created. Any half-typed
                // text in the DOM is then replaced by the freshly rendered value.
                builder.SetKey(QuantityInputKey(line));
                builder.CloseElement();

                builder.OpenElement(344, "button");
                builder.AddAttribute(345, "type", "button");
                builder.AddAttribute(346, "class", "btn btn-outline-secondary");
                builder.AddAttribute(347, "onclick", OnClickCallback(() => IncreaseQuantity(line)));
                builder.AddMarkupContent(348, "+");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                // Price and Subtotal both go through the Currency helper. The subtotal is read
                // from the line model, not computed here, so this table shows whatever the line
                // reports.
                builder.OpenElement(349, "td");
                builder.AddContent(350, Currency(line.Price));
                builder.CloseElement();

                builder.OpenElement(351, "td");
                builder.AddContent(352, Currency(line.Subtotal));
                builder.CloseElement();

                builder.OpenElement(353, "td");

                builder.OpenElement(354, "div");
                builder.AddAttribute(355, "class", "d-flex gap-1 justify-content-center");

                // Edit opens the line dialog for this row's line object. Remove passes only the
                // ProductId, which relies on the same one-line-per-product rule as the row key.
                builder.OpenElement(356, "button");
                builder.AddAttribute(357, "type", "button");
                builder.AddAttribute(358, "class", "btn btn-sm btn-outline-primary edit-row");
                builder.AddAttribute(359, "title", "Edit");
                builder.AddAttribute(360, "onclick", OnClickCallback(() => OpenCartEdit(line)));
                builder.AddMarkupContent(361, "<i class=\"bi bi-pencil\"></i>");
                builder.CloseElement();

                builder.OpenElement(362, "button");
                builder.AddAttribute(363, "type", "button");
                builder.AddAttribute(364, "class", "btn-icon");
                builder.AddAttribute(365, "title", "Remove");
                builder.AddAttribute(366, "onclick", OnClickCallback(() => RemoveCartLine(line.ProductId)));
                builder.AddMarkupContent(367, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The footer sits outside the scrolling card-body-pos. flex-shrink:0 and
            // margin-top:auto pin it to the bottom of the cart card whatever the table's length.
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "cart-footer-fixed");

            builder.OpenElement(370, "div");
            builder.AddAttribute(371, "class", "summary-details text-center mb-3");

            builder.OpenElement(372, "div");
            builder.AddAttribute(373, "class", "d-flex justify-content-between align-items-center");
            builder.AddMarkupContent(374, "<span>Subtotal:</span>");
            builder.OpenElement(375, "span");
            builder.AddAttribute(376, "id", "cartSubtotal");
            // Subtotal and discount use the Currency helper, but the VAT value does not. It is a
            // percentage, shown with "0.##" in the current culture: 15 appears as "15" and 7.5 as
            // "7.5".
            builder.AddContent(377, Currency(_subtotal));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(378, "div");
            builder.AddAttribute(379, "class", "d-flex justify-content-between align-items-center");
            builder.OpenElement(380, "span");
            builder.AddMarkupContent(381, "Vat %: ");
            builder.OpenElement(382, "i");
            builder.AddAttribute(383, "class", "bi bi-pencil pos-edit-summary");
            // The tax and discount pencils call OpenSummaryEdit with "Tax" and "Discount", the
            // same strings the hidden shortcut buttons use.
            builder.AddAttribute(384, "onclick", OnClickCallback(() => OpenSummaryEdit("Tax")));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(385, "span");
            builder.AddAttribute(386, "id", "cartTax");
            builder.AddContent(387, _orderTax.ToString("0.##"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(388, "div");
            builder.AddAttribute(389, "class", "d-flex justify-content-between align-items-center");
            builder.OpenElement(390, "span");
            builder.AddMarkupContent(391, "Discount: ");
            builder.OpenElement(392, "i");
            builder.AddAttribute(393, "class", "bi bi-pencil pos-edit-summary");
            builder.AddAttribute(394, "onclick", OnClickCallback(() => OpenSummaryEdit("Discount")));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(395, "span");
            builder.AddAttribute(396, "id", "cartDiscount");
            builder.AddContent(397, Currency(_orderDiscount));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(398, "div");
            builder.AddAttribute(399, "class", "d-flex justify-content-between align-items-center");
            builder.OpenElement(400, "span");
            builder.AddMarkupContent(401, "Payment Method: ");
            builder.OpenElement(402, "i");
            builder.AddAttribute(403, "class", "bi bi-pencil pos-edit-summary");
            builder.AddAttribute(404, "onclick", OnClickCallback(OpenPaymentModal));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(405, "span");
            builder.AddAttribute(406, "id", "cartPaymentMethod");
            // _paymentMethodText is shown as given. The pencil beside it opens the same payment
            // dialog as the hidden shortcut button.
            builder.AddContent(407, _paymentMethodText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(408, "div");
            builder.AddAttribute(409, "class", "text-center rounded py-3 pos-total-box");
            builder.OpenElement(410, "span");
            builder.AddAttribute(411, "class", "fw-bold fs-6");
            // The total is split into a symbol span and a number formatted "#,##0.00" with the
            // current culture, rather than going through Currency. Under a culture with comma
            // grouping, 1234.5 shows as "1,234.50".
            builder.AddContent(412, _currencySymbol);
            builder.CloseElement();
            builder.OpenElement(413, "span");
            builder.AddAttribute(414, "id", "cartTotal");
            builder.AddAttribute(415, "class", "fw-bold fs-6");
            builder.AddContent(416, _total.ToString("#,##0.00"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(417, "div");
            builder.AddAttribute(418, "class", "cart-buttons text-center mt-3");

            // Hold and Reset have no disabled state, so they stay clickable whatever the cart
            // holds.
            builder.OpenElement(419, "button");
            builder.AddAttribute(420, "id", "holdInvoiceBtn");
            builder.AddAttribute(421, "class", "btn btn-secondary");
            builder.AddAttribute(422, "onclick", OnClickCallback(HoldInvoice));
            builder.AddMarkupContent(423, "Hold");
            builder.CloseElement();

            builder.OpenElement(424, "button");
            builder.AddAttribute(425, "class", "btn btn-danger pos-reset-btn");
            builder.AddAttribute(426, "onclick", OnClickCallback(ResetPos));
            builder.AddMarkupContent(427, "Reset");
            builder.CloseElement();

            // While _isCompletingSale is true the button is disabled and reads "Processing…", so a
            // second click cannot start another CompletePosSaleAsync. With the async handler, the
            // intermediate render that shows this happens when the handler first yields.
            builder.OpenElement(428, "button");
            builder.AddAttribute(429, "id", "payNowBtn");
            builder.AddAttribute(430, "class", "btn btn-success pos-pay-btn");
            builder.AddAttribute(431, "disabled", _isCompletingSale);
            builder.AddAttribute(432, "onclick", OnClickCallback(CompletePosSaleAsync));
            builder.AddContent(433, _isCompletingSale ? "Processing…" : "Pay Now");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // CATEGORIES AND PRODUCTS
        // =====================================================

        private void RenderCatalog(RenderTreeBuilder builder)
        {
            // Builds the right column: a category bar, an optional search banner, and the product
            // grid. The grid is a CSS grid of 150-pixel cards that fills as many columns as fit
            // and scrolls within the viewport height less 180 pixels.
            builder.OpenElement(500, "div");
            builder.AddAttribute(501, "class", "col-md-8");

            builder.OpenElement(502, "div");
            builder.AddAttribute(503, "class", "category-wrapper d-flex align-items-center mb-4");

            // "All Categories" passes 0 to both CategoryButtonClass and SelectCategoryAsync. It
            // sits in a non-scrolling box so it stays visible while the other categories scroll
            // sideways.
            builder.OpenElement(504, "div");
            builder.AddAttribute(505, "class", "fixed-category");
            builder.OpenElement(506, "button");
            builder.AddAttribute(507, "type", "button");
            builder.AddAttribute(508, "class", "btn m-1 category-button " + CategoryButtonClass(0));
            builder.AddAttribute(509, "onclick", OnClickCallback(() => SelectCategoryAsync(0)));
            builder.AddMarkupContent(510, "All Categories");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(511, "div");
            builder.AddAttribute(512, "class", "scrollable-categories d-flex flex-nowrap");

            // Each button's lambda captures its own foreach variable, so clicking passes that
            // category's ServerId. These buttons carry no key, so a changed list is diffed by
            // position.
            foreach (var category in _categories)
            {
                builder.OpenElement(513, "button");
                builder.AddAttribute(514, "type", "button");
                builder.AddAttribute(515, "class", "btn m-1 category-button " + CategoryButtonClass(category.ServerId));
                builder.AddAttribute(516, "onclick", OnClickCallback(() => SelectCategoryAsync(category.ServerId)));
                builder.AddContent(517, category.CategoryName);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // While search results are active, the banner repeats _searchText, HTML-encoded. The
            // key hint is fixed text, and its Clear button calls the same ClearSearchAsync as the
            // clear icon in the search box.
            if (_searchResultsActive)
            {
                builder.OpenElement(518, "div");
                builder.AddAttribute(519, "id", "searchBanner");
                builder.AddAttribute(520, "class", "visible");

                builder.OpenElement(521, "div");
                builder.AddMarkupContent(522, "Search results for ");
                builder.OpenElement(523, "strong");
                builder.AddContent(524, _searchText);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(525, "div");
                builder.AddAttribute(526, "class", "search-banner-right");
                builder.AddMarkupContent(527, "<span class=\"search-banner-hint\">↑ ↓ Navigate · Enter Add · Esc Clear</span>");
                builder.OpenElement(528, "button");
                builder.AddAttribute(529, "type", "button");
                builder.AddAttribute(530, "class", "btn-clear-search");
                builder.AddAttribute(531, "onclick", OnClickCallback(ClearSearchAsync));
                builder.AddMarkupContent(532, "<i class=\"bi bi-x-lg\"></i> Clear");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // search-active only adds a translucent outline around the grid; it does not filter
            // anything. The products shown come entirely from DisplayedProducts.
            builder.OpenElement(533, "div");
            builder.AddAttribute(534, "class", "product-container " + (_searchResultsActive ? "search-active" : ""));

            // The loading spinner takes priority. While _isLoadingProducts is true, an empty list
            // does not show "No Products Found", and any existing products are hidden. The
            // no-products box spans every grid column (grid-column 1/-1) so it stays centred.
            if (_isLoadingProducts)
            {
                builder.AddMarkupContent(535, "<div class=\"spinner-container\"><div class=\"spinner-border\" role=\"status\"></div></div>");
            }
            else if (DisplayedProducts.Count == 0)
            {
                builder.AddMarkupContent(536,
                    "<div class=\"no-products-container\"><div class=\"no-products-icon\"><i class=\"bi bi-box-seam\"></i></div>" +
                    "<h5>No Products Found</h5>" +
                    "<p>Please select a different store, category or search term.</p></div>");
            }
            else
            {
                // The for-loop variable is shared across iterations, so each pass copies it into
                // localProductRenderIndex. Any lambda added later must capture that copy or
                // product, never productRenderIndex. DisplayedProducts is read on each pass, so it
                // must return the same list throughout one render.
                for (int productRenderIndex = 0; productRenderIndex < DisplayedProducts.Count; productRenderIndex++)
                {
                    var localProductRenderIndex = productRenderIndex;
                    var product = DisplayedProducts[localProductRenderIndex];

                    builder.OpenElement(537, "div");
                    // The keyboard highlight depends on position, not product. For example,
                    // IsKeyboardFocused(2) marks the third card shown. After a new search the
                    // highlight stays on the same index even though a different product now
                    // occupies it.
                    builder.AddAttribute(538, "class", "product-card " + (IsKeyboardFocused(localProductRenderIndex) ? "kb-focus" : ""));
                    // The whole card is the click target, and it adds the captured product. Cards
                    // are keyed by ProductId, so a product id may appear only once in
                    // DisplayedProducts.
                    builder.AddAttribute(539, "onclick", OnClickCallback(() => AddProduct(product)));
                    builder.SetKey(product.ProductId);

                    builder.OpenElement(540, "span");
                    builder.AddAttribute(541, "class", "price-badge");
                    builder.AddContent(542, Currency(product.Price));
                    builder.CloseElement();

                    builder.OpenElement(543, "span");
                    builder.AddAttribute(544, "class", "stock-badge");
                    // The price and stock badges are absolutely positioned six pixels outside the
                    // card's top corners. This works because the card is position:relative with
                    // overflow:visible.
                    builder.AddContent(545, FormatStockBadge(product.Stock, product.UnitName));
                    builder.CloseElement();

                    builder.OpenElement(546, "div");
                    builder.OpenElement(547, "img");
                    builder.AddAttribute(548, "class", "product-image");
                    builder.AddAttribute(549, "src", ProductImage(product.ImageUrl));
                    builder.AddAttribute(550, "alt", product.Name);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(551, "div");
                    builder.AddAttribute(552, "class", "card-body-product");

                    builder.OpenElement(553, "div");
                    builder.AddAttribute(554, "class", "card-title");
                    builder.AddAttribute(555, "title", product.Name);
                    builder.AddContent(556, product.Name);
                    builder.CloseElement();

                    builder.OpenElement(557, "div");
                    builder.AddAttribute(558, "class", "card-text");
                    builder.AddContent(559, product.Code);
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // SUMMARY EDIT MODAL
        // =====================================================

        private void RenderSummaryEditModal(RenderTreeBuilder builder)
        {
            // A small dialog for one summary value, titled and labelled with _summaryEditField.
            // The backdrop has no click handler, so the dialog closes only through the X or
            // Cancel, both of which call CloseSummaryEdit. Typing changes only _summaryEditValue
            // until Save calls SaveSummaryEdit.
            builder.OpenElement(600, "div");
            builder.AddAttribute(601, "class", "pos-modal-backdrop");
            builder.OpenElement(602, "div");
            builder.AddAttribute(603, "class", "pos-modal pos-modal-sm");

            builder.OpenElement(604, "div");
            builder.AddAttribute(605, "class", "pos-modal-header");
            builder.OpenElement(606, "h5");
            builder.AddMarkupContent(607, "Edit ");
            builder.AddContent(608, _summaryEditField);
            builder.CloseElement();
            builder.OpenElement(609, "button");
            builder.AddAttribute(610, "type", "button");
            builder.AddAttribute(611, "class", "btn-close");
            builder.AddAttribute(612, "onclick", OnClickCallback(CloseSummaryEdit));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(613, "div");
            builder.AddAttribute(614, "class", "pos-modal-body");
            builder.OpenElement(615, "label");
            builder.AddAttribute(616, "class", "form-label");
            builder.AddContent(617, _summaryEditField);
            builder.CloseElement();
            builder.OpenElement(618, "input");
            builder.AddAttribute(619, "type", "number");
            builder.AddAttribute(620, "class", "form-control");
            builder.AddAttribute(621, "step", "0.01");
            // A number input always reports its value with a dot decimal, so parsing and
            // formatting use the invariant culture. "12.5" therefore becomes 12.5 even where the
            // current culture writes decimals with a comma.
            builder.AddAttribute(622, "value", BindConverter.FormatValue(_summaryEditValue, CultureInfo.InvariantCulture));
            builder.AddAttribute(623, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _summaryEditValue = value,
                _summaryEditValue,
                CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(624, "div");
            builder.AddAttribute(625, "class", "pos-modal-footer");
            builder.OpenElement(626, "button");
            builder.AddAttribute(627, "class", "btn btn-secondary");
            builder.AddAttribute(628, "onclick", OnClickCallback(CloseSummaryEdit));
            builder.AddMarkupContent(629, "Cancel");
            builder.CloseElement();
            builder.OpenElement(630, "button");
            builder.AddAttribute(631, "class", "btn btn-primary");
            builder.AddAttribute(632, "onclick", OnClickCallback(SaveSummaryEdit));
            builder.AddMarkupContent(633, "Save");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // CART LINE EDIT MODAL
        // =====================================================

        private void RenderCartEditModal(RenderTreeBuilder builder, PosCartLineModel editingLine)
        {
            // The dialog edits five buffer fields (_editQuantity, _editPrice, _editDiscount,
            // _editTax and _editSerial) instead of the line. Its binders never write to
            // editingLine, so Cancel leaves the cart line as it was, and changes reach it only
            // through SaveCartEdit.
            builder.OpenElement(700, "div");
            builder.AddAttribute(701, "class", "pos-modal-backdrop");
            builder.OpenElement(702, "div");
            builder.AddAttribute(703, "class", "pos-modal");

            builder.OpenElement(704, "div");
            builder.AddAttribute(705, "class", "pos-modal-header");
            builder.OpenElement(706, "h5");
            builder.AddContent(707, editingLine.ProductName);
            builder.CloseElement();
            builder.OpenElement(708, "button");
            builder.AddAttribute(709, "type", "button");
            builder.AddAttribute(710, "class", "btn-close");
            builder.AddAttribute(711, "onclick", OnClickCallback(CloseCartEdit));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(712, "div");
            builder.AddAttribute(713, "class", "pos-modal-body");
            builder.OpenElement(714, "div");
            builder.AddAttribute(715, "class", "row g-3");

            builder.OpenElement(716, "div");
            builder.AddAttribute(717, "class", "col-md-6");
            builder.AddMarkupContent(718, "<label class=\"form-label\">Quantity</label>");
            builder.OpenElement(719, "input");
            builder.AddAttribute(720, "type", "number");
            builder.AddAttribute(721, "min", "1");
            builder.AddAttribute(722, "step", "1");
            builder.AddAttribute(723, "class", "form-control");
            // The min of 1 only guides the browser's spinner. A typed 0 or negative value is still
            // parsed with the invariant culture and stored in _editQuantity.
            builder.AddAttribute(724, "value", BindConverter.FormatValue(_editQuantity, CultureInfo.InvariantCulture));
            builder.AddAttribute(725, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _editQuantity = value,
                _editQuantity,
                CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(726, "div");
            builder.AddAttribute(727, "class", "col-md-6");
            builder.AddMarkupContent(728, "<label class=\"form-label\">Sale Price</label>");
            builder.OpenElement(729, "input");
            builder.AddAttribute(730, "data-money", "true");
            builder.AddAttribute(731, "type", "number");
            builder.AddAttribute(732, "min", "0");
            builder.AddAttribute(733, "step", "0.01");
            builder.AddAttribute(734, "class", "form-control");
            // When CanEditPrice returns false, readonly is rendered and the price cannot be typed
            // over. When it returns true, the attribute is omitted. The binder stays attached in
            // both cases.
            builder.AddAttribute(735, "readonly", !CanEditPrice(editingLine));
            builder.AddAttribute(736, "value", BindConverter.FormatValue(_editPrice, CultureInfo.InvariantCulture));
            builder.AddAttribute(737, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _editPrice = value,
                _editPrice,
                CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(738, "div");
            builder.AddAttribute(739, "class", "col-md-6");
            builder.AddMarkupContent(740, "<label class=\"form-label\">Discount</label>");
            builder.OpenElement(741, "input");
            builder.AddAttribute(742, "type", "number");
            builder.AddAttribute(743, "min", "0");
            builder.AddAttribute(744, "step", "0.01");
            builder.AddAttribute(745, "class", "form-control");
            builder.AddAttribute(746, "value", BindConverter.FormatValue(_editDiscount, CultureInfo.InvariantCulture));
            builder.AddAttribute(747, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _editDiscount = value,
                _editDiscount,
                CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(748, "div");
            builder.AddAttribute(749, "class", "col-md-6");
            builder.AddMarkupContent(750, "<label class=\"form-label\">Tax %</label>");
            builder.OpenElement(751, "input");
            builder.AddAttribute(752, "type", "number");
            builder.AddAttribute(753, "min", "0");
            builder.AddAttribute(754, "step", "0.01");
            builder.AddAttribute(755, "class", "form-control");
            builder.AddAttribute(756, "value", BindConverter.FormatValue(_editTax, CultureInfo.InvariantCulture));
            // Tax here is a per-line percentage entry bound to _editTax. It is separate from the
            // order-level VAT edited through the summary dialog.
            builder.AddAttribute(757, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _editTax = value,
                _editTax,
                CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // maxlength stops the browser accepting more than 100 characters when typing. The
            // string binder takes no culture because no number parsing is involved.
            builder.OpenElement(758, "div");
            builder.AddAttribute(759, "class", "col-12");
            builder.AddMarkupContent(760, "<label class=\"form-label\">Serial / IMEI</label>");
            builder.OpenElement(761, "input");
            builder.AddAttribute(762, "type", "text");
            builder.AddAttribute(763, "maxlength", "100");
            builder.AddAttribute(764, "class", "form-control");
            builder.AddAttribute(765, "value", BindConverter.FormatValue(_editSerial));
            builder.AddAttribute(766, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _editSerial = value,
                _editSerial));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Update calls SaveCartEdit and Cancel calls CloseCartEdit. As in the summary dialog,
            // the backdrop itself does not close anything.
            builder.OpenElement(767, "div");
            builder.AddAttribute(768, "class", "pos-modal-footer");
            builder.OpenElement(769, "button");
            builder.AddAttribute(770, "class", "btn btn-secondary");
            builder.AddAttribute(771, "onclick", OnClickCallback(CloseCartEdit));
            builder.AddMarkupContent(772, "Cancel");
            builder.CloseElement();
            builder.OpenElement(773, "button");
            builder.AddAttribute(774, "class", "btn btn-primary");
            builder.AddAttribute(775, "onclick", OnClickCallback(SaveCartEdit));
            builder.AddMarkupContent(776, "Update");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // HELD INVOICES MODAL
        // =====================================================

        private void RenderHeldInvoicesModal(RenderTreeBuilder builder)
        {
            // Lists held invoices with a Restore button each, or a muted message when there are
            // none. The only way out, apart from Restore, is the header X, which calls
            // CloseHeldInvoices.
            builder.OpenElement(800, "div");
            builder.AddAttribute(801, "class", "pos-modal-backdrop");
            builder.OpenElement(802, "div");
            builder.AddAttribute(803, "class", "pos-modal");

            builder.OpenElement(804, "div");
            builder.AddAttribute(805, "class", "pos-modal-header");
            builder.AddMarkupContent(806, "<h5>Held Invoices</h5>");
            builder.OpenElement(807, "button");
            builder.AddAttribute(808, "type", "button");
            builder.AddAttribute(809, "class", "btn-close");
            builder.AddAttribute(810, "onclick", OnClickCallback(CloseHeldInvoices));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(811, "div");
            builder.AddAttribute(812, "class", "pos-modal-body");

            if (_heldInvoices.Count == 0)
            {
                builder.AddMarkupContent(813, "<p class=\"text-muted text-center mb-0\">No held invoices.</p>");
            }
            else
            {
                builder.OpenElement(814, "ul");
                builder.AddAttribute(815, "class", "list-group");

                // "Invoice #" is the position in _heldInvoices plus one, not a stored number. With
                // three held invoices, restoring #1 makes the former #2 show as #1 at the next
                // render. Each line also shows the store, the customer, and the count of lines.
                for (int heldIndex = 0; heldIndex < _heldInvoices.Count; heldIndex++)
                {
                    var invoice = _heldInvoices[heldIndex];

                    builder.OpenElement(816, "li");
                    builder.AddAttribute(817, "class", "list-group-item d-flex justify-content-between align-items-center");

                    builder.OpenElement(818, "span");
                    builder.AddMarkupContent(819, "Invoice #");
                    builder.AddContent(820, heldIndex + 1);
                    builder.AddMarkupContent(821, " – ");
                    builder.AddContent(822, invoice.StoreName);
                    builder.AddMarkupContent(823, "<br>");
                    builder.OpenElement(824, "small");
                    builder.AddAttribute(825, "class", "text-muted");
                    builder.AddMarkupContent(826, "Customer: ");
                    builder.AddContent(827, invoice.CustomerName);
                    builder.AddMarkupContent(828, " (");
                    builder.AddContent(829, invoice.Lines.Count);
                    builder.AddMarkupContent(830, " items)");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(831, "button");
                    builder.AddAttribute(832, "class", "btn btn-sm btn-primary");
                    // The lambda captures this iteration's invoice, declared inside the loop, so
                    // Restore passes that invoice's HoldId even though the loop uses a shared
                    // index.
                    builder.AddAttribute(833, "onclick", OnClickCallback(() => RestoreHeldInvoice(invoice.HoldId)));
                    builder.AddMarkupContent(834, "Restore");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // RECENT SALES MODAL
        // =====================================================

        private void RenderRecentSalesModal(RenderTreeBuilder builder)
        {
            // Renders one card per recent sale inside a container capped at 70% of the viewport
            // height that scrolls. For an empty list it shows a message, and the foreach below
            // then simply does nothing.
            builder.OpenElement(900, "div");
            builder.AddAttribute(901, "class", "pos-modal-backdrop");
            builder.OpenElement(902, "div");
            builder.AddAttribute(903, "class", "pos-modal pos-modal-lg");

            builder.OpenElement(904, "div");
            builder.AddAttribute(905, "class", "pos-modal-header");
            builder.AddMarkupContent(906, "<h5>Recent Sales</h5>");
            builder.OpenElement(907, "button");
            builder.AddAttribute(908, "type", "button");
            builder.AddAttribute(909, "class", "btn-close");
            builder.AddAttribute(910, "onclick", OnClickCallback(CloseRecentSales));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(911, "div");
            builder.AddAttribute(912, "class", "pos-modal-body");
            builder.OpenElement(913, "div");
            builder.AddAttribute(914, "class", "recent-sales-container");

            if (_recentSales.Count == 0)
            {
                builder.AddMarkupContent(915, "<p class=\"text-muted text-center\">No recent sales available.</p>");
            }

            foreach (var sale in _recentSales)
            {
                builder.OpenElement(916, "div");
                builder.AddAttribute(917, "class", "sale-item-card");

                builder.OpenElement(918, "div");
                builder.AddAttribute(919, "class", "sale-item-header");
                builder.AddMarkupContent(920, "<h6>Sale</h6>");
                builder.OpenElement(921, "span");
                builder.AddAttribute(922, "class", "text-muted");
                // In a custom format, "/" is replaced by the current culture's date separator. A
                // culture that separates dates with dots therefore prints dots here. The receipt
                // date uses the same pattern.
                builder.AddContent(923, sale.SaleDate.ToString("dd/MM/yyyy"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(924, "div");
                builder.AddAttribute(925, "class", "sale-item-details");

                builder.OpenElement(926, "p");
                builder.AddMarkupContent(927, "<strong>Customer:</strong> ");
                builder.AddContent(928, sale.CustomerName);
                builder.CloseElement();

                builder.OpenElement(929, "p");
                builder.AddMarkupContent(930, "<strong>Store:</strong> ");
                builder.AddContent(931, sale.StoreName);
                builder.CloseElement();

                builder.OpenElement(932, "p");
                builder.AddMarkupContent(933, "<strong>Total:</strong> ");
                builder.AddContent(934, Currency(sale.TotalCost));
                builder.CloseElement();

                builder.OpenElement(935, "p");
                builder.AddMarkupContent(936, "<strong>Status:</strong> ");
                builder.AddContent(937, sale.Status);
                builder.AddMarkupContent(938, " (");
                builder.AddContent(939, sale.PaymentStatus);
                builder.AddMarkupContent(940, ")");
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(941, "div");
                builder.AddAttribute(942, "class", "sale-item-actions");

                // Each action button is rendered only when its permission property allows it. With
                // all three false, the actions row is empty. Edit can also be shown but disabled
                // for a given sale through IsRecentSaleEditDisabled.
                if (CanEditRecentSales)
                {
                    builder.OpenElement(943, "button");
                    builder.AddAttribute(944, "class", "btn btn-primary");
                    builder.AddAttribute(945, "title", "Edit");
                    builder.AddAttribute(946, "disabled", IsRecentSaleEditDisabled(sale));
                    builder.AddAttribute(947, "onclick", OnClickCallback(() => EditRecentSale(sale)));
                    builder.AddMarkupContent(948, "Edit");
                    builder.CloseElement();
                }

                if (CanPrintRecentSales)
                {
                    builder.OpenElement(949, "button");
                    builder.AddAttribute(950, "class", "btn btn-secondary");
                    builder.AddAttribute(951, "onclick", OnClickCallback(() => PrintRecentSaleAsync(sale)));
                    builder.AddMarkupContent(952, "Print");
                    builder.CloseElement();
                }

                // Delete does not delete directly. AskDeleteRecentSale is the first step, and the
                // confirmation dialog's button calls ConfirmDeleteRecentSaleAsync. The red colour
                // is set inline rather than by a Bootstrap class.
                if (CanDeleteRecentSales)
                {
                    builder.OpenElement(953, "button");
                    builder.AddAttribute(954, "class", "btn");
                    builder.AddAttribute(955, "style", "background-color:#f62947;color:white;");
                    builder.AddAttribute(956, "onclick", OnClickCallback(() => AskDeleteRecentSale(sale)));
                    builder.AddMarkupContent(957, "Delete");
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // PAYMENT METHOD MODAL
        // =====================================================

        private void RenderPaymentModal(RenderTreeBuilder builder)
        {
            // The backdrop's id is also the dropdown parent named in data-dropdown-parent. The CSS
            // raises an open dropdown under #posPaymentModalLayer to z-index 5100, above the 5000
            // backdrop, so its list is not drawn beneath the dialog.
            builder.OpenElement(1000, "div");
            builder.AddAttribute(1001, "id", "posPaymentModalLayer");
            builder.AddAttribute(1002, "class", "pos-modal-backdrop");
            builder.OpenElement(1003, "div");
            builder.AddAttribute(1004, "class", "pos-modal pos-modal-lg");

            builder.OpenElement(1005, "div");
            builder.AddAttribute(1006, "class", "pos-modal-header");
            builder.AddMarkupContent(1007, "<h5>Select Payment Method</h5>");
            builder.OpenElement(1008, "button");
            builder.AddAttribute(1009, "type", "button");
            builder.AddAttribute(1010, "class", "btn-close");
            builder.AddAttribute(1011, "onclick", OnClickCallback(ClosePaymentModal));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1012, "div");
            builder.AddAttribute(1013, "class", "pos-modal-body");

            builder.OpenElement(1014, "div");
            builder.AddAttribute(1015, "class", "mb-3");
            builder.AddMarkupContent(1016, "<label class=\"form-label\">Payment Type <span class=\"text-danger\">*</span></label>");

            // A multiple select with no value binding. Which options start selected comes only
            // from each option's selected attribute. data-require-one is read by nothing in C#
            // here, only by whatever styles or drives the select2 classes.
            builder.OpenElement(1017, "select");
            builder.AddAttribute(1018, "id", "posPaymentTypeMulti");
            builder.AddAttribute(1019, "class", "form-select mirelin-select2 pos-payment-select2");
            builder.AddAttribute(1020, "data-placeholder", "Select one or more payment types");
            builder.AddAttribute(1021, "data-dropdown-parent", "#posPaymentModalLayer");
            builder.AddAttribute(1022, "data-require-one", "true");
            builder.AddAttribute(1023, "multiple", "multiple");
            // For a multiple select, Blazor passes the selected option values to
            // PaymentMethodsChanged as an array in e.Value, not as a single string.
            builder.AddAttribute(1024, "onchange", OnChangeCallback(PaymentMethodsChanged));

            foreach (var method in _paymentMethods)
            {
                builder.OpenElement(1025, "option");
                builder.AddAttribute(1026, "value", method.ServerId);
                // IsPaymentMethodSelected is called once per option on each render. A false result
                // omits the attribute, so an option stays selected in the DOM only while that
                // method reports it.
                builder.AddAttribute(1027, "selected", IsPaymentMethodSelected(method.ServerId));
                builder.AddContent(1028, method.PaymentMethodName);
                builder.CloseElement();
            }

            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_paymentError))
            {
                builder.OpenElement(1029, "span");
                builder.AddAttribute(1030, "class", "field-error-msg");
                builder.AddAttribute(1031, "style", "display:block;");
                builder.AddContent(1032, _paymentError);
                builder.CloseElement();
            }

            builder.CloseElement();

            // The split editor is skipped entirely when IsSimpleCashOnly() is true, so that case
            // shows only the method picker and any error.
            if (!IsSimpleCashOnly())
            {
                builder.OpenElement(1033, "div");
                builder.AddAttribute(1034, "id", "payment-splits-wrapper");
                builder.OpenElement(1035, "div");
                builder.AddAttribute(1036, "class", "card");
                builder.OpenElement(1037, "div");
                builder.AddAttribute(1038, "class", "card-body py-3");

                builder.AddMarkupContent(1039, "<h6 class=\"mb-3 text-primary\"><i class=\"bi bi-diagram-3 me-1\"></i> Payment Split Details</h6>");

                builder.OpenElement(1040, "div");
                builder.AddAttribute(1041, "class", "d-flex justify-content-between small text-muted mb-2");
                builder.AddMarkupContent(1042, "<span>Total to pay:</span>");
                builder.OpenElement(1043, "span");
                builder.AddContent(1044, Currency(_total));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(1045, "div");
                builder.AddAttribute(1046, "id", "payment-splits-container");

                // Splits are keyed by PaymentMethodId, allowing one split per payment method. Each
                // iteration's split is captured by its own lambdas, so edits land on the right
                // entry.
                foreach (var split in _paymentSplits)
                {
                    // Bank-transfer handling is decided from the method's name through
                    // IsBankTransfer. It halves the amount column to share a row with the bank
                    // dropdown, and it adds a second row for the reference and note.
                    var isBankTransfer = IsBankTransfer(split.PaymentMethodName);

                    builder.OpenElement(1047, "div");
                    builder.AddAttribute(1048, "class", "split-row border rounded p-3 mb-2");
                    builder.SetKey(split.PaymentMethodId);

                    builder.OpenElement(1049, "div");
                    builder.AddAttribute(1050, "class", "row g-2");

                    builder.OpenElement(1051, "div");
                    builder.AddAttribute(1052, "class", "col-12 " + (isBankTransfer ? "col-sm-6" : ""));
                    builder.OpenElement(1053, "label");
                    builder.AddAttribute(1054, "class", "form-label mb-1 small fw-semibold");
                    builder.AddContent(1055, split.PaymentMethodName);
                    builder.AddMarkupContent(1056, " Amount");
                    builder.CloseElement();
                    builder.OpenElement(1057, "input");
                    builder.AddAttribute(1058, "data-money", "true");
                    builder.AddAttribute(1059, "type", "number");
                    builder.AddAttribute(1060, "min", "0");
                    builder.AddAttribute(1061, "step", "0.01");
                    builder.AddAttribute(1062, "class", "form-control");
                    // The amount is passed through as split.Amount, and UpdateSplitAmount receives
                    // the raw ChangeEventArgs. Parsing and validation of the typed text therefore
                    // happen in that handler, not here.
                    builder.AddAttribute(1063, "value", split.Amount);
                    builder.AddAttribute(1064, "onchange", OnChangeCallback(e => UpdateSplitAmount(split, e)));
                    builder.CloseElement();
                    builder.CloseElement();

                    if (isBankTransfer)
                    {
                        builder.OpenElement(1065, "div");
                        builder.AddAttribute(1066, "class", "col-12 col-sm-6");
                        builder.AddMarkupContent(1067, "<label class=\"form-label mb-1 small\">Bank Account</label>");
                        builder.OpenElement(1068, "select");
                        builder.AddAttribute(1069, "class", "form-select");
                        // A null BankAccountId is shown as 0, which selects the "Search bank
                        // account" placeholder. Choosing an account sends its ServerId to
                        // UpdateSplitBank as raw event data.
                        builder.AddAttribute(1070, "value", split.BankAccountId ?? 0);
                        builder.AddAttribute(1071, "onchange", OnChangeCallback(e => UpdateSplitBank(split, e)));

                        builder.OpenElement(1072, "option");
                        builder.AddAttribute(1073, "value", "0");
                        builder.AddMarkupContent(1074, "Search bank account");
                        builder.CloseElement();

                        foreach (var bank in _bankAccounts)
                        {
                            builder.OpenElement(1075, "option");
                            builder.AddAttribute(1076, "value", bank.ServerId);
                            builder.AddContent(1077, bank.DisplayName);
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();

                    if (isBankTransfer)
                    {
                        builder.OpenElement(1078, "div");
                        builder.AddAttribute(1079, "class", "row g-2 mt-1");

                        builder.OpenElement(1080, "div");
                        builder.AddAttribute(1081, "class", "col-12 col-sm-6");
                        builder.AddMarkupContent(1082, "<label class=\"form-label mb-1 small\">Ref No.</label>");
                        builder.OpenElement(1083, "input");
                        builder.AddAttribute(1084, "type", "text");
                        builder.AddAttribute(1085, "maxlength", "100");
                        builder.AddAttribute(1086, "class", "form-control");
                        builder.AddAttribute(1087, "placeholder", "Txn / cheque no.");
                        builder.AddAttribute(1088, "value", split.BankReferenceNo);
                        // These two handlers store e.Value?.ToString() straight into the split. A
                        // null value gives null, while a cleared field gives an empty string. The
                        // browser enforces the 100 and 500 character limits only while typing.
                        builder.AddAttribute(1089, "onchange", OnChangeCallback(e => split.BankReferenceNo = e.Value?.ToString()));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.OpenElement(1090, "div");
                        builder.AddAttribute(1091, "class", "col-12 col-sm-6");
                        builder.AddMarkupContent(1092, "<label class=\"form-label mb-1 small\">Note</label>");
                        builder.OpenElement(1093, "input");
                        builder.AddAttribute(1094, "type", "text");
                        builder.AddAttribute(1095, "maxlength", "500");
                        builder.AddAttribute(1096, "class", "form-control");
                        builder.AddAttribute(1097, "placeholder", "Optional note");
                        builder.AddAttribute(1098, "value", split.Note);
                        builder.AddAttribute(1099, "onchange", OnChangeCallback(e => split.Note = e.Value?.ToString()));
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();

                // splitTotal is the sum of all split amounts, and 0 when there are none. The valid
                // or invalid colour depends on PaymentSplitMatchesTotal, not on a direct
                // comparison here.
                var splitTotal = _paymentSplits.Sum(x => x.Amount);
                var splitMatchesTotal = PaymentSplitMatchesTotal();

                builder.OpenElement(1100, "div");
                builder.AddAttribute(1101, "class", "pos-split-status " + (splitMatchesTotal ? "valid" : "invalid"));

                builder.OpenElement(1102, "span");
                builder.AddMarkupContent(1103, "Split Total: ");
                builder.OpenElement(1104, "strong");
                builder.AddContent(1105, Currency(splitTotal));
                builder.CloseElement();
                builder.CloseElement();

                // Remaining is _total minus splitTotal, shown only when the splits do not match.
                // With a total of 100 and splits of 60 and 30, it reads 10. Splits of 60 and 50
                // give -10.
                if (!splitMatchesTotal)
                {
                    builder.OpenElement(1106, "span");
                    builder.AddMarkupContent(1107, "Remaining: ");
                    builder.OpenElement(1108, "strong");
                    builder.AddContent(1109, Currency(_total - splitTotal));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // Close calls ClosePaymentModal and Save changes calls SavePaymentMethod. The split
            // editor has no submit of its own, so nothing in it is committed by this dialog until
            // Save is pressed.
            builder.OpenElement(1110, "div");
            builder.AddAttribute(1111, "class", "pos-modal-footer");
            builder.OpenElement(1112, "button");
            builder.AddAttribute(1113, "type", "button");
            builder.AddAttribute(1114, "class", "btn btn-secondary");
            builder.AddAttribute(1115, "onclick", OnClickCallback(ClosePaymentModal));
            builder.AddMarkupContent(1116, "Close");
            builder.CloseElement();
            builder.OpenElement(1117, "button");
            builder.AddAttribute(1118, "type", "button");
            builder.AddAttribute(1119, "class", "btn btn-primary");
            builder.AddAttribute(1120, "onclick", OnClickCallback(SavePaymentMethod));
            builder.AddMarkupContent(1121, "Save changes");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // RECEIPT MODAL
        // =====================================================

        private void RenderReceiptModal(RenderTreeBuilder builder)
        {
            // While _directReceiptPrintPending is true, the backdrop gets
            // pos-direct-receipt-print. That class sets visibility hidden and disables pointer
            // events, so the receipt stays in the DOM for printing but is neither seen nor
            // clickable.
            builder.OpenElement(1200, "div");
            builder.AddAttribute(1201, "class", "pos-modal-backdrop " + (_directReceiptPrintPending ? "pos-direct-receipt-print" : string.Empty));
            builder.OpenElement(1202, "div");
            builder.AddAttribute(1203, "class", "pos-receipt-dialog");

            builder.OpenElement(1204, "div");
            // The print rule hides every element in body and then makes #print-section and its
            // descendants visible. A child with visibility:visible shows even under a hidden
            // ancestor, so only the receipt prints, pinned to the page's top-left corner at 80
            // millimetres wide.
            builder.AddAttribute(1205, "id", "print-section");
            builder.AddAttribute(1206, "class", "pos-thermal-receipt");

            builder.OpenElement(1207, "div");
            builder.AddAttribute(1208, "class", "receipt-company");

            // IsNullOrWhiteSpace returns true for a null setting or null path, so reaching the
            // inner line guarantees _defaultSetting is not null. AssetUrl turns the stored path
            // into the image source.
            if (!string.IsNullOrWhiteSpace(_defaultSetting?.LogoPath))
            {
                builder.OpenElement(1209, "img");
                builder.AddAttribute(1210, "src", AssetUrl(_defaultSetting.LogoPath));
                builder.AddAttribute(1211, "alt", "Logo");
                builder.AddAttribute(1212, "class", "receipt-logo");
                builder.CloseElement();
            }

            builder.OpenElement(1213, "h4");
            // A null setting or company name renders nothing, leaving an empty heading. The
            // "Phone:" label below is printed even when no phone number is set.
            builder.AddContent(1214, _defaultSetting?.CompanyName);
            builder.CloseElement();

            // CompanyAddress() is called twice per render, once for the test and once for the
            // text.
            if (!string.IsNullOrWhiteSpace(CompanyAddress()))
            {
                builder.OpenElement(1215, "p");
                builder.AddContent(1216, CompanyAddress());
                builder.CloseElement();
            }

            builder.OpenElement(1217, "p");
            builder.AddMarkupContent(1218, "Phone: ");
            builder.AddContent(1219, _defaultSetting?.CompanyPhone);
            if (!string.IsNullOrWhiteSpace(_defaultSetting?.WebsiteUrl))
            {
                builder.OpenElement(1220, "span");
                builder.AddMarkupContent(1221, " | Website: ");
                builder.AddContent(1222, _defaultSetting.WebsiteUrl);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The barcode is inserted as a MarkupString, so _receiptBarcodeSvg is added to the
            // page as raw markup without HTML encoding, unlike the AddContent strings around it.
            // The CSS stretches any svg inside to full width and 40 pixels high.
            if (!string.IsNullOrWhiteSpace(_receiptBarcodeSvg))
            {
                builder.OpenElement(1223, "div");
                builder.AddAttribute(1224, "class", "receipt-barcode");
                builder.AddContent(1225, new MarkupString(_receiptBarcodeSvg));
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(1226, "div");
            builder.AddAttribute(1227, "class", "receipt-info");

            // The date, sales person, customer and store come from dedicated _receipt fields
            // rather than the live cart and dropdowns, so the receipt keeps showing the completed
            // sale after those change.
            builder.OpenElement(1228, "p");
            builder.AddMarkupContent(1229, "<span>Date:</span>");
            builder.OpenElement(1230, "strong");
            builder.AddContent(1231, _receiptDate.ToString("dd/MM/yyyy"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1232, "p");
            builder.AddMarkupContent(1233, "<span>Sales Person:</span>");
            builder.OpenElement(1234, "strong");
            builder.AddContent(1235, _receiptSalesPerson);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1236, "p");
            builder.AddMarkupContent(1237, "<span>Customer:</span>");
            builder.OpenElement(1238, "strong");
            builder.AddContent(1239, _receiptCustomer);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1240, "p");
            builder.AddMarkupContent(1241, "<span>Store:</span>");
            builder.OpenElement(1242, "strong");
            builder.AddContent(1243, _receiptStore);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(1244, "table");
            builder.AddAttribute(1245, "class", "receipt-table");
            builder.AddMarkupContent(1246, "<thead><tr><th>Product</th><th>Qty</th><th>Price</th><th>Subtotal</th></tr></thead>");

            builder.OpenElement(1247, "tbody");

            // Receipt lines come from _receiptLines, not _cart, and are not keyed. The quantity
            // goes through FormatQuantity, and the IMEI line follows the same non-whitespace rule
            // as the cart.
            foreach (var line in _receiptLines)
            {
                builder.OpenElement(1248, "tr");

                builder.OpenElement(1249, "td");
                builder.OpenElement(1250, "div");
                builder.AddContent(1251, line.ProductName);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(line.SerialNumber))
                {
                    builder.OpenElement(1252, "div");
                    builder.AddAttribute(1253, "class", "receipt-imei");
                    builder.AddMarkupContent(1254, "IMEI: ");
                    builder.AddContent(1255, line.SerialNumber);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(1256, "td");
                builder.AddContent(1257, FormatQuantity(line.Quantity));
                builder.CloseElement();

                builder.OpenElement(1258, "td");
                builder.AddContent(1259, _currencySymbol);
                // Line price and subtotal use "#,##0.0" with the invariant culture, one decimal
                // place with comma grouping: 1234.56 prints as "1,234.6". The summary totals below
                // go through Currency instead.
                builder.AddContent(1260, line.Price.ToString("#,##0.0", CultureInfo.InvariantCulture));
                builder.CloseElement();

                builder.OpenElement(1261, "td");
                builder.AddContent(1262, _currencySymbol);
                builder.AddContent(1263, line.Subtotal.ToString("#,##0.0", CultureInfo.InvariantCulture));
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1264, "div");
            builder.AddAttribute(1265, "class", "receipt-summary");

            builder.OpenElement(1266, "div");
            builder.AddMarkupContent(1267, "<span>Subtotal:</span>");
            builder.OpenElement(1268, "strong");
            builder.AddContent(1269, Currency(_receiptSubtotal));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1270, "div");
            builder.AddMarkupContent(1271, "<span>Vat %:</span>");
            builder.OpenElement(1272, "strong");
            // The VAT percentage prints with two decimals in the invariant culture: 15 appears as
            // "15.00". It carries no currency symbol.
            builder.AddContent(1273, _receiptTax.ToString("#,##0.00", CultureInfo.InvariantCulture));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1274, "div");
            builder.AddMarkupContent(1275, "<span>Discount:</span>");
            builder.OpenElement(1276, "strong");
            builder.AddContent(1277, Currency(_receiptDiscount));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1278, "div");
            builder.AddAttribute(1279, "class", "receipt-total");
            builder.AddMarkupContent(1280, "<span>Total:</span>");
            builder.OpenElement(1281, "strong");
            builder.AddContent(1282, Currency(_receiptTotal));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(1283, "div");
            builder.AddAttribute(1284, "class", "receipt-footer");

            builder.OpenElement(1285, "p");
            builder.AddMarkupContent(1286, "Thank you for choosing ");
            builder.AddContent(1287, _defaultSetting?.CompanyName);
            builder.AddMarkupContent(1288, "!");
            builder.CloseElement();

            // The footer credit prefers DevelopedBy and falls back to the website address under
            // the same "Developed by" label. With neither set, only the thank-you line prints.
            if (!string.IsNullOrWhiteSpace(_defaultSetting?.DevelopedBy))
            {
                builder.OpenElement(1289, "p");
                builder.AddMarkupContent(1290, "Developed by ");
                builder.AddContent(1291, _defaultSetting.DevelopedBy);
                builder.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(_defaultSetting?.WebsiteUrl))
            {
                builder.OpenElement(1292, "p");
                builder.AddMarkupContent(1293, "Developed by ");
                builder.AddContent(1294, _defaultSetting.WebsiteUrl);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.CloseElement();

            // Print calls PrintReceiptAsync and Cancel calls CloseReceipt. The print rule sets
            // .receipt-actions to display:none, so these buttons never appear on paper.
            builder.OpenElement(1295, "div");
            builder.AddAttribute(1296, "class", "receipt-actions");
            builder.OpenElement(1297, "button");
            builder.AddAttribute(1298, "type", "button");
            builder.AddAttribute(1299, "class", "btn btn-dark");
            builder.AddAttribute(1300, "onclick", OnClickCallback(PrintReceiptAsync));
            builder.AddMarkupContent(1301, "Print");
            builder.CloseElement();
            builder.OpenElement(1302, "button");
            builder.AddAttribute(1303, "type", "button");
            builder.AddAttribute(1304, "class", "btn btn-dark");
            builder.AddAttribute(1305, "onclick", OnClickCallback(CloseReceipt));
            builder.AddMarkupContent(1306, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // ADD CUSTOMER MODAL
        // =====================================================

        private void RenderAddCustomerModal(RenderTreeBuilder builder)
        {
            // Collects a new customer's name, phone and optional email into _newCustomer fields
            // through string binders. The type="email" attribute only affects browser input hints;
            // nothing here checks the format. SaveNewCustomerAsync decides what is required.
            builder.OpenElement(1400, "div");
            builder.AddAttribute(1401, "class", "pos-modal-backdrop");
            builder.OpenElement(1402, "div");
            builder.AddAttribute(1403, "class", "pos-modal pos-modal-sm");

            builder.OpenElement(1404, "div");
            builder.AddAttribute(1405, "class", "pos-modal-header");
            builder.AddMarkupContent(1406, "<h5>Add New Customer</h5>");
            builder.OpenElement(1407, "button");
            builder.AddAttribute(1408, "type", "button");
            builder.AddAttribute(1409, "class", "btn-close");
            builder.AddAttribute(1410, "onclick", OnClickCallback(CloseAddCustomer));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1411, "div");
            builder.AddAttribute(1412, "class", "pos-modal-body");

            builder.OpenElement(1413, "div");
            builder.AddAttribute(1414, "class", "mb-3");
            builder.AddMarkupContent(1415, "<label class=\"form-label\">Customer Name</label>");
            builder.OpenElement(1416, "input");
            builder.AddAttribute(1417, "class", "form-control");
            builder.AddAttribute(1418, "placeholder", "Enter the Full Name");
            builder.AddAttribute(1419, "value", BindConverter.FormatValue(_newCustomerName));
            builder.AddAttribute(1420, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _newCustomerName = value,
                _newCustomerName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1421, "div");
            builder.AddAttribute(1422, "class", "mb-3");
            builder.AddMarkupContent(1423, "<label class=\"form-label\">Phone</label>");
            builder.OpenElement(1424, "input");
            builder.AddAttribute(1425, "class", "form-control");
            builder.AddAttribute(1426, "placeholder", "Enter Phone Number");
            builder.AddAttribute(1427, "value", BindConverter.FormatValue(_newCustomerPhone));
            builder.AddAttribute(1428, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _newCustomerPhone = value,
                _newCustomerPhone));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1429, "div");
            builder.AddAttribute(1430, "class", "mb-3");
            builder.AddMarkupContent(1431, "<label class=\"form-label\">Email</label>");
            builder.OpenElement(1432, "input");
            builder.AddAttribute(1433, "type", "email");
            builder.AddAttribute(1434, "class", "form-control");
            builder.AddAttribute(1435, "placeholder", "Enter the Email - Optional");
            builder.AddAttribute(1436, "value", BindConverter.FormatValue(_newCustomerEmail));
            builder.AddAttribute(1437, "onchange", EventCallback.Factory.CreateBinder(
                this,
                value => _newCustomerEmail = value,
                _newCustomerEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // _customerCreateError is shown as encoded text under the fields, and only when it has
            // non-whitespace content.
            if (!string.IsNullOrWhiteSpace(_customerCreateError))
            {
                builder.OpenElement(1438, "div");
                builder.AddAttribute(1439, "class", "text-danger small");
                builder.AddContent(1440, _customerCreateError);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(1441, "div");
            builder.AddAttribute(1442, "class", "pos-modal-footer");
            // While _savingCustomer is true, Save is disabled and reads "Saving...", so a second
            // click cannot start another save. Cancel stays enabled throughout.
            builder.OpenElement(1443, "button");
            builder.AddAttribute(1444, "class", "btn btn-primary");
            builder.AddAttribute(1445, "disabled", _savingCustomer);
            builder.AddAttribute(1446, "onclick", OnClickCallback(SaveNewCustomerAsync));
            builder.AddContent(1447, _savingCustomer ? "Saving..." : "Save");
            builder.CloseElement();
            builder.OpenElement(1448, "button");
            builder.AddAttribute(1449, "class", "btn btn-secondary");
            builder.AddAttribute(1450, "onclick", OnClickCallback(CloseAddCustomer));
            builder.AddMarkupContent(1451, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // =====================================================
        // DELETE SALE CONFIRMATION MODAL
        // =====================================================

        private void RenderDeleteConfirmModal(RenderTreeBuilder builder)
        {
            // A confirmation with no header close button, so Cancel is the only way out. While
            // _deletingSale is true, both buttons are disabled, and the dialog can neither be
            // dismissed nor re-submitted during a delete.
            builder.OpenElement(1500, "div");
            builder.AddAttribute(1501, "class", "pos-modal-backdrop");
            builder.OpenElement(1502, "div");
            builder.AddAttribute(1503, "class", "pos-modal pos-modal-sm");

            builder.AddMarkupContent(1504, "<div class=\"pos-modal-header\"><h5>Delete Sale</h5></div>");

            builder.OpenElement(1505, "div");
            builder.AddAttribute(1506, "class", "pos-modal-body");
            builder.AddMarkupContent(1507, "<div class=\"alert alert-warning\">You are about to delete this Sale.<br>This cannot be undone.</div>");

            // _deleteError is shown inside the dialog, so a failed delete leaves the dialog open
            // with the message under the warning.
            if (!string.IsNullOrWhiteSpace(_deleteError))
            {
                builder.OpenElement(1508, "div");
                builder.AddAttribute(1509, "class", "text-danger small");
                builder.AddContent(1510, _deleteError);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(1511, "div");
            builder.AddAttribute(1512, "class", "pos-modal-footer");
            builder.OpenElement(1513, "button");
            builder.AddAttribute(1514, "class", "btn btn-secondary");
            builder.AddAttribute(1515, "disabled", _deletingSale);
            builder.AddAttribute(1516, "onclick", OnClickCallback(CloseDeleteConfirm));
            builder.AddMarkupContent(1517, "Cancel");
            builder.CloseElement();
            builder.OpenElement(1518, "button");
            builder.AddAttribute(1519, "class", "btn btn-danger");
            builder.AddAttribute(1520, "disabled", _deletingSale);
            builder.AddAttribute(1521, "onclick", OnClickCallback(ConfirmDeleteRecentSaleAsync));
            builder.AddContent(1522, _deletingSale ? "Deleting..." : "Yes, delete it!");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a synchronous click handler in an EventCallback whose receiver is this component.
        /// After the handler returns, the component re-renders, so handlers only change fields and
        /// never request a render themselves.
        /// </summary>
        private EventCallback<MouseEventArgs> OnClickCallback(Action handler)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, handler);
        }

        /// <summary>
        /// The async overload is chosen for handlers returning Task. The component re-renders when
        /// the handler first yields and again when its task completes, which is what lets flags
        /// such as _isCompletingSale show while work is in progress.
        /// </summary>
        private EventCallback<MouseEventArgs> OnClickCallback(Func<Task> handler)
        {
            return EventCallback.Factory.Create<MouseEventArgs>(this, handler);
        }

        /// <summary>
        /// Change wrappers pass the raw ChangeEventArgs to the handler, which reads e.Value itself.
        /// The receiver is this component, so a render follows each change just as it does for
        /// clicks.
        /// </summary>
        private EventCallback<ChangeEventArgs> OnChangeCallback(Action<ChangeEventArgs> handler)
        {
            return EventCallback.Factory.Create<ChangeEventArgs>(this, handler);
        }

        private EventCallback<ChangeEventArgs> OnChangeCallback(Func<ChangeEventArgs, Task> handler)
        {
            return EventCallback.Factory.Create<ChangeEventArgs>(this, handler);
        }

        /// <summary>
        /// The style element is not scoped, so its selectors, including bare .table and
        /// .select2-container, apply to the whole document while the page is shown. Where rules
        /// repeat, the later one wins at equal specificity; otherwise the more specific one wins.
        /// Dialog backdrops sit at z-index 5000, and open dropdowns in the payment dialog at 5100.
        /// The profile menu shows only under .active. The keyboard-focus card is enlarged and
        /// outlined, and an empty cart fills its column through :has().
        /// </summary>
        private const string PosPageStyles = @"<style>

/* ==================================================
   WEB POS SELECT2
   ================================================== */

.select2-container
{
    flex: 1;
    min-width: 0;
}


.select2-container
.select2-selection--single
.select2-selection__rendered
{
    font-size: .8rem;
    text-transform: uppercase;
    color: #495057;
    line-height: 38px;
    padding-left: .75rem;
    text-align: left;
}


.select2-container
.select2-selection--single
{
    height: 38px;
    border-radius: .375rem;
    border: 1px solid #ced4da;
    display: flex;
    align-items: center;
    background-color: #fff;
}


.select2-container
.select2-selection--single
.select2-selection__arrow
{
    height: 100%;
    display: flex;
    align-items: center;
}


.select2-container
.select2-selection--single:hover
{
    border-color: #80bdff;
}


.select2-container
.select2-results__option
{
    text-transform: uppercase;
}


.select2-dropdown
{
    border-radius: .375rem;
    overflow: hidden;
    margin-top: 4px;
}


/* Customer + Add Customer button */

.pos-top-select
.select2-container
{
    flex: 1 1 auto;
    width: 1% !important;
}


.pos-top-select
.select2-selection--single
{
    border-radius: .375rem 0 0 .375rem;
}


.pos-top-select
.pos-add-customer-btn
{
    border-radius: 0 .375rem .375rem 0 !important;
}


/* Disabled while Cart contains items */

.select2-container--default
.select2-selection--single
{
    cursor: pointer;
}


.select2-container--default
.select2-selection--single:focus
{
    outline: none;
}


.select2-container--default
.select2-selection--single
.select2-selection__placeholder
{
    color: #6c757d;
}


.select2-container--default
.select2-results__option--highlighted[ aria-selected]
{
    background-color: #FA896B;
    color: #fff;
}

.sale-item-actions
{
    display: flex;
    flex-wrap: wrap;
    gap: 8px;
    margin-top: .75rem;
}

.pos-receipt-dialog
{
    width: 80mm;
    max-width: calc(100vw - 20px);
    background: #fff;
    border-radius: 4px;
    overflow: hidden;
}


.pos-thermal-receipt
{
    width: 80mm;
    max-width: 100%;
    font-family: Arial, sans-serif;
    font-size: .7rem;
    padding: 10px;
    margin: 0;
    color: #000;
    font-weight: bold;
    background: #fff;
}


.receipt-company
{
    text-align: center;
    margin-bottom: 10px;
}


.receipt-logo
{
    height: 40px;
    max-width: 120px;
    object-fit: contain;
    margin-bottom: 5px;
}


.receipt-company h4
{
    margin: 0;
    font-size: .85rem;
    font-weight: bold;
}


.receipt-company p
{
    margin: 0;
    font-size: .7rem;
}


.receipt-barcode
{
    width: 100%;
    height: 40px;
    margin-top: 5px;
}


.receipt-barcode svg
{
    display: block;
    width: 100%;
    height: 40px;
}


.receipt-info
{
    margin-bottom: 10px;
    font-size: .75rem;
    line-height: 1.2;
}


.receipt-info p
{
    margin: 0;
    display: flex;
    justify-content: space-between;
    gap: 8px;
}


.receipt-info strong
{
    text-align: right;
}


.receipt-table
{
    width: 100%;
    border-collapse: collapse;
    font-size: .65rem;
    border: 1px solid #000;
}


.receipt-table thead
{
    background: #000;
    color: #fff;
}


.receipt-table th,
.receipt-table td
{
    border: 1px solid #000;
    padding: 2px;
}


.receipt-table th:first-child,
.receipt-table td:first-child
{
    text-align: left;
}


.receipt-table th:not(:first-child),
.receipt-table td:not(:first-child)
{
    text-align: center;
}


.receipt-table th:last-child,
.receipt-table td:last-child
{
    text-align: right;
}


.receipt-imei
{
    font-size: .62rem;
    color: #444;
    line-height: 1.2;
}


.receipt-summary
{
    font-size: .75rem;
    margin-top: 10px;
    padding: 4px;
    border: 1px solid #000;
    border-radius: 8px;
}


.receipt-summary > div
{
    display: flex;
    justify-content: space-between;
}


.receipt-total
{
    border-top: 1px solid #000;
    margin-top: 5px;
    padding-top: 5px;
}


.receipt-footer
{
    text-align: center;
    margin-top: 5px;
    font-size: .65rem;
    line-height: 1.2;
}


.receipt-footer p
{
    margin: 0;
}


.receipt-actions
{
    display: flex;
    justify-content: center;
    gap: 8px;
    padding: 10px;
    background: #fff;
}

.pos-direct-receipt-print
{
    visibility: hidden;
    pointer-events: none;
}


@media print
{

    body *
    {
        visibility: hidden !important;
    }


    #print-section,
    #print-section *
    {
        visibility: visible !important;
    }


    #print-section
    {
        position: absolute;
        left: 0;
        top: 0;
        width: 80mm !important;
        margin: 0 !important;
        padding: 10px !important;
    }


    .receipt-actions
    {
        display: none !important;
    }
}
/* ==================================================
           WEB POS — SAME VISUAL CLASS STRUCTURE
           ================================================== */

.pos-page
{
    outline: none;
}


.cart
{
    display: flex;
    flex-direction: column;
    height: calc(100vh - 105px);
    background: #fff;
    border: 1px solid #ddd;
    border-radius: 8px;
    overflow: hidden;
}

.card-body-pos
{
    flex: 1 1 auto;
    min-height: 0;
    overflow-y: auto;
    overflow-x: hidden;
}

.cart-footer-fixed
{
    flex-shrink: 0;
    margin-top: auto;
    background-color: #f8f9fa;
    border-top: 1px solid #ddd;
    padding: 15px;
    box-shadow: 0 -2px 5px rgba(0,0,0,.1);
    z-index: 10;
}


.summary-details
{
    font-size: .9rem;
    margin-bottom: 10px;
    text-align: left;
}


.summary-details span
{
    display: block;
}


.cart-buttons
{
    display: flex;
    justify-content: space-between;
    gap: 10px;
}


.cart-buttons button
{
    flex: 1;
    font-size: 1rem;
    padding: 10px;
    border-radius: 5px;
}


.pos-pay-btn
{
    background-color: #0ac074 !important;
    border-color: #0ac074 !important;
}


.pos-reset-btn
{
    background-color: #f62947 !important;
    border-color: #f62947 !important;
}


.pos-total-box
{
    background-color: #FA896B;
    color: #fff;
}


/* ==================================================
           PRODUCT CARD
           ================================================== */

.product-card
{
    border: 1px solid #ddd;
    border-radius: 8px;
    cursor: pointer;
    transition: transform .18s, box-shadow .18s, border-color .18s;
    text-align: center;
    padding: 8px;
    height: 160px;
    width: 150px;
    position: relative;
    display: flex;
    flex-direction: column;
    justify-content: space-between;
    background: #f9f9f9;
    overflow: visible;
}


.product-card:hover
{
    transform: scale(1.05);
    box-shadow: 0 4px 8px rgba(0,0,0,.2);
}


.product-card.kb-focus
{
    border: 2px solid #FA896B !important;
    box-shadow: 0 0 0 3px rgba(250,137,107,.25) !important;
    transform: scale(1.07);
    background: #fff7f5;
}


.product-image
{
    height: 100px;
    width: 100px;
    object-fit: contain;
    margin-bottom: 5px;
}


.price-badge,
.stock-badge
{
    position: absolute;
    font-size: .7rem;
    padding: 3px 6px;
    border-radius: 4px;
    color: #fff;
    z-index: 2;
}


.price-badge
{
    top: -6px;
    left: -6px;
    background-color: #FA896B;
}


.stock-badge
{
    top: -6px;
    right: -6px;
    background-color: #03a9f4;
}


.card-title
{
    font-size: .60rem;
    font-weight: bold;
    margin-bottom: 2px;
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
}


.card-text
{
    font-size: .65rem;
    color: #555;
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
}


.card-body-product
{
    color: var(--bs-card-color);
}


/* ==================================================
           PRODUCT CONTAINER
           ================================================== */

.product-container
{
    display: grid;
    grid-template-columns: repeat(auto-fill,minmax(150px,1fr));
    gap: 8px;
    justify-items: center;
    max-height: calc(100vh - 180px);
    overflow-y: auto;
    padding: 12px 5px 5px;
    transition: outline .2s;
}


.product-container.search-active
{
    outline: 2px solid #FA896B40;
    outline-offset: 2px;
    border-radius: 8px;
}


.product-container::-webkit-scrollbar,
.card-body-pos::-webkit-scrollbar,
.recent-sales-container::-webkit-scrollbar
{
    width: 8px;
    height: 8px;
}


.product-container::-webkit-scrollbar-thumb,
.card-body-pos::-webkit-scrollbar-thumb
{
    background: #bbb;
    border-radius: 4px;
}


/* ==================================================
           SEARCH
           ================================================== */

.search-wrapper
{
    position: relative;
    flex-grow: 1;
    margin-right: 12px;
}


.search-input-group
{
    display: flex;
    align-items: stretch;
    gap: 0;
}


#autocompleteTextbox
{
    border-radius: .375rem 0 0 .375rem !important;
    flex: 1;
    transition: border-color .2s, background .2s;
}


#autocompleteTextbox:focus
{
    border-color: #FA896B;
    box-shadow: 0 0 0 .2rem rgba(250,137,107,.25);
}


#autocompleteTextbox.barcode-mode-input
{
    border-color: #0ac074 !important;
    background: #f0fff8;
}


#clearSearchBtn
{
    background: #f8f9fa;
    border: 1px solid #ced4da;
    border-left: none;
    border-right: none;
    color: #888;
    padding: 0 10px;
    cursor: pointer;
    font-size: .85rem;
    min-width: 32px;
}


#barcodeModeBtn
{
    background: #f8f9fa;
    border: 1px solid #ced4da;
    border-radius: 0 .375rem .375rem 0;
    padding: 0 13px;
    cursor: pointer;
    font-size: 1rem;
    color: #555;
    transition: all .2s;
    display: flex;
    align-items: center;
    gap: 6px;
    white-space: nowrap;
    min-width: 44px;
    justify-content: center;
}


#barcodeModeBtn.barcode-active
{
    background: #0ac074 !important;
    border-color: #0ac074 !important;
    color: #fff !important;
    animation: barcode-pulse 1.8s ease-in-out infinite;
}


#barcodeModeBtn .btn-label
{
    font-size: .68rem;
    font-weight: 600;
    display: none;
}


#searchSpinner
{
    position: absolute;
    right: 105px;
    top: 50%;
    transform: translateY(-50%);
    font-size: .72rem;
    color: #FA896B;
    pointer-events: none;
    z-index: 5;
}


#searchBanner
{
    display: flex;
    width: 100%;
    background: linear-gradient(135deg,#fff7f5,#fff2ef);
    border: 1px solid #FA896B50;
    border-radius: 8px;
    padding: 9px 14px;
    margin-bottom: 2px;
    align-items: center;
    justify-content: space-between;
    font-size: .82rem;
    color: #555;
}


#searchBanner strong
{
    color: #FA896B;
}


.search-banner-right
{
    display: flex;
    gap: 8px;
    align-items: center;
}


.search-banner-hint
{
    color: #aaa;
    font-size: .72rem;
}


.btn-clear-search
{
    background: none;
    border: 1px solid #FA896B60;
    border-radius: 20px;
    color: #FA896B;
    font-size: .72rem;
    padding: 2px 10px;
    cursor: pointer;
    transition: all .15s;
    display: flex;
    align-items: center;
    gap: 4px;
}


.btn-clear-search:hover
{
    background: #FA896B;
    color: #fff;
}


@keyframes barcode-pulse
{
    0%, 100%
    {
        box-shadow: 0 0 0 3px rgba(10,192,116,.3);
    }

    50%
    {
        box-shadow: 0 0 0 7px rgba(10,192,116,.08);
    }
}
/* ==================================================
           EXACT WEB POS TOP CONTROLS
           ================================================== */


.pos-page
{
    min-height: 100vh;
    background-color: #FAFBFE;
}


    .pos-page > .container-fluid
    {
        width: 100%;
    }


.pos-top-select
{
    width: 100%;
}


.pos-page .form-select
{
    height: 38px;
    min-height: 38px;
    border-radius: .375rem;
    border: 1px solid #ced4da;
    background-color: #fff;
    font-size: .8rem;
    text-transform: uppercase;
    color: #495057;
}


    .pos-page .form-select:hover
    {
        border-color: #80bdff;
    }


    .pos-page .form-select:focus
    {
        border-color: #80bdff;
        box-shadow: 0 0 0 .2rem rgba(0,123,255,.15);
    }


.pos-add-customer-btn
{
    flex: 0 0 38px !important;
    width: 38px !important;
    height: 38px !important;
    padding: 0 !important;
    display: flex;
    justify-content: center;
    align-items: center;
    border-radius: .375rem !important;
}


.search-wrapper
{
    position: relative;
    flex-grow: 1;
    margin-right: 12px;
}


.search-input-group
{
    height: 38px;
}


#autocompleteTextbox
{
    height: 38px;
    min-height: 38px;
}


#clearSearchBtn
{
    height: 38px;
}


#barcodeModeBtn
{
    height: 38px;
}


.pos-top-actions > button,
#holdInvoiceListBtn,
#fullscreenButton,
#recentSalesButton
{
    width: 38px;
    height: 38px;
    min-width: 38px;
    padding: 0;
    display: flex;
    justify-content: center;
    align-items: center;
}

.pos-page .table .btn
{
    padding: 1px 3px;
    font-size: .7rem;
    line-height: 1;
}


.pos-page .table .input-group
{
    display: flex;
    align-items: center;
    justify-content: center;
}


    .pos-page .table
    .input-group .btn
    {
        padding: 0;
        height: 25px;
        width: 25px;
        min-width: 25px;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: .75rem;
    }


.pos-page .qty-input
{
    border: none;
    background: none;
    width: 30px;
    text-align: center;
    font-size: .75rem;
    color: #333;
    margin: 0;
    padding: 0;
    box-shadow: none;
}


    .pos-page .qty-input:focus
    {
        outline: none;
    }


.pos-page .table
.btn-icon:hover
{
    color: #a71d2a;
}

.user-profile-dropdown
.btn-outline-danger
{
    width: 38px;
    height: 38px;
    min-width: 38px;
    padding: 0;
}


.profile-avatar
{
    width: 40px;
    height: 40px;
}

/* ==================================================
           CATEGORY
           ================================================== */


.category-wrapper
{
    display: flex;
    align-items: center;
    position: relative;
}


.fixed-category
{
    flex-shrink: 0;
    margin-right: 10px;
}


.scrollable-categories
{
    overflow-x: auto;
    white-space: nowrap;
    flex-grow: 1;
}


.category-button
{
    text-transform: uppercase;
    font-weight: bold;
    white-space: nowrap;
}


/* ==================================================
           CART TABLE
           ================================================== */


.card-body-pos::-webkit-scrollbar
{
    width: 8px;
}


.card-body-pos::-webkit-scrollbar-thumb
{
    background: #ccc;
    border-radius: 4px;
}


.product-container::-webkit-scrollbar
{
    width: 8px;
}


.product-container::-webkit-scrollbar-thumb
{
    background: #bbb;
    border-radius: 4px;
}


    .product-container::-webkit-scrollbar-thumb:hover
    {
        background: #888;
    }

.scrollable-categories::-webkit-scrollbar
{
    height: 8px;
}


.scrollable-categories::-webkit-scrollbar-thumb
{
    background-color: #ccc;
    border-radius: 4px;
}

.card-body-pos::-webkit-scrollbar-thumb:hover
{
    background: #888;
}


.card-body-pos::-webkit-scrollbar-track
{
    background: #f5f5f5;
}

.table tbody tr
{
    height: 25px;
    font-size: .75rem;
}


.table td
{
    vertical-align: middle;
    padding: 8px;
}


.table thead th
{
    font-size: .8rem;
    padding: 10px;
    position: sticky;
    top: 0;
    background-color: #FA896B;
    color: white;
    z-index: 1;
    border-bottom: 2px solid #dee2e6;
}


.product-code
{
    font-size: .65rem;
    color: #888;
}


.truncated-text
{
    white-space: nowrap;
    overflow: hidden;
    text-overflow: ellipsis;
    max-width: 100px;
    display: inline-block;
    vertical-align: middle;
    font-weight: bold;
}

.edit-row
{
    padding: 0 !important;
    border: none !important;
    background: transparent !important;
    box-shadow: none !important;
    color: #FA896B !important;
    font-size: 1rem !important;
}


    .edit-row:hover,
    .edit-row:focus,
    .edit-row:active
    {
        border: none !important;
        background: transparent !important;
        box-shadow: none !important;
        color: #e76f51 !important;
    }

.btn-icon
{
    padding: 0;
    border: none;
    background: none;
    font-size: 1rem;
    color: #dc3545;
    cursor: pointer;
}


.qty-input
{
    border: none;
    background: none;
    width: 30px;
    text-align: center;
    font-size: .75rem;
    padding: 0;
}


.pos-edit-summary
{
    cursor: pointer;
}


/* ==================================================
           EMPTY CART — FILL COMPLETE AVAILABLE CART AREA
           ================================================== */

.card-body-pos:has(.pos-cart-table-empty) .table-responsive
{
    height: 100%;
}


.pos-cart-table-empty
{
    height: 100%;
    margin-bottom: 0 !important;
}


    .pos-cart-table-empty tbody
    {
        height: 100%;
    }


    .pos-cart-table-empty .pos-empty-cart-row
    {
        height: 100% !important;
    }


        .pos-cart-table-empty .pos-empty-cart-row td
        {
            height: 100%;
            padding: 0 !important;
            background: #f8fafc;
        }


.pos-empty-cart
{
    width: 100%;
    height: 100%;
    min-height: 0;
    display: flex;
    flex-direction: column;
    justify-content: center;
    align-items: center;
    gap: 8px;
    color: #adb5bd;
}


    .pos-empty-cart i
    {
        font-size: 2rem;
    }

/* ==================================================
           RECENT SALES
           ================================================== */

.recent-sales-container
{
    display: flex;
    flex-direction: column;
    padding-right: 5px;
    gap: 1rem;
    max-height: 70vh;
    overflow-y: auto;
    scrollbar-width: thin;
    scrollbar-color: #FA896B #f1f1f1;
}


    .recent-sales-container::-webkit-scrollbar
    {
        width: 8px;
    }


    .recent-sales-container::-webkit-scrollbar-thumb
    {
        background-color: #FA896B;
        border-radius: 10px;
    }


    .recent-sales-container::-webkit-scrollbar-track
    {
        background-color: #f1f1f1;
        border-radius: 10px;
    }


.sale-item-card
{
    border: 1px solid #e0e0e0;
    border-radius: 8px;
    padding: 1rem;
    box-shadow: 0 4px 6px rgba(0,0,0,.1);
    background-color: #fff;
}


    .sale-item-card:hover
    {
        box-shadow: 0 6px 10px rgba(0,0,0,.15);
    }


.sale-item-header
{
    display: flex;
    justify-content: space-between;
    align-items: center;
    margin-bottom: .5rem;
}


    .sale-item-header h6
    {
        margin: 0;
        font-size: 1.1rem;
        font-weight: bold;
    }


    .sale-item-header span
    {
        font-size: .9rem;
        color: #6c757d;
    }


.sale-item-details
{
    font-size: .9rem;
    color: #616161;
    margin-bottom: .5rem;
}


.sale-item-actions
{
    display: flex;
    gap: .5rem;
}


    .sale-item-actions .btn
    {
        font-size: .8rem;
        padding: .5rem 1rem;
        border-radius: 4px;
    }


    .sale-item-actions .btn-primary
    {
        background-color: #FA896B;
        border-color: #FA896B;
        color: #fff;
    }


        .sale-item-actions
        .btn-primary:hover
        {
            background-color: #e87a5c;
            border-color: #e87a5c;
        }


    .sale-item-actions
    .btn-secondary
    {
        background-color: #3e74bf;
        border-color: #3e74bf;
        color: #fff;
    }


        .sale-item-actions
        .btn-secondary:hover
        {
            background-color: #3265ab;
            border-color: #3265ab;
        }

/* ==================================================
           BLAZOR MODAL — WEB POS VISUAL STYLE
           ================================================== */

.pos-modal-backdrop
{
    position: fixed;
    inset: 0;
    z-index: 5000;
    background: rgba(0,0,0,.5);
    display: flex;
    justify-content: center;
    align-items: center;
    padding: 16px;
}


.pos-modal
{
    background: #fff;
    width: min(600px,100%);
    max-height: 90vh;
    overflow: auto;
    border-radius: 8px;
    box-shadow: 0 10px 30px rgba(0,0,0,.2);
}


.pos-modal-lg
{
    width: min(800px,100%);
}


.pos-modal-sm
{
    width: min(460px,100%);
}


.pos-modal-header,
.pos-modal-footer
{
    padding: 1rem;
    display: flex;
    align-items: center;
    border-bottom: 1px solid #dee2e6;
}


.pos-modal-header
{
    justify-content: space-between;
}


    .pos-modal-header h5
    {
        margin: 0;
    }


.pos-modal-body
{
    padding: 1rem;
}


.pos-modal-footer
{
    justify-content: flex-end;
    gap: 8px;
    border-bottom: 0;
    border-top: 1px solid #dee2e6;
}


.no-products-container
{
    grid-column: 1/-1;
    text-align: center;
    color: #666;
    padding: 30px;
}


.no-products-icon
{
    font-size: 48px;
    color: #ccc;
    margin-bottom: 10px;
}

.category-button.btn-primary
{
    color: #fff !important;
}


.no-products-container h5
{
    margin: 10px 0;
    font-size: 18px;
    font-weight: bold;
    color: #666;
}


.no-products-container p
{
    font-size: 14px;
    color: #999;
}


.no-products-icon
{
    font-size: 48px;
    color: #ccc;
}


/* ==================================================
           RESPONSIVE — SAME WEB BOOTSTRAP BEHAVIOR
           ================================================== */

@media (min-width: 992px)
{

    #barcodeModeBtn .btn-label
    {
        display: inline;
    }
}


.field-error-msg
{
    font-size: .8rem;
    color: #dc3545;
    margin-top: .35rem;
}


.split-row
{
    background: #fff;
    border-color: #e3e8ef !important;
}


#payment-splits-wrapper .card
{
    border-color: #bcd7ff;
    background: #fbfdff;
}

#posPaymentTypeMulti + .select2-container
{
    width: 100% !important;
    display: block !important;
}

#posPaymentTypeMulti + .select2-container .select2-selection--multiple
{
    min-height: 38px !important;
    border: 1px solid #dee2e6 !important;
    border-radius: .375rem !important;
    background: #fff !important;
    padding: 3px 6px !important;
    box-shadow: none !important;
}

#posPaymentTypeMulti + .select2-container .select2-selection__rendered
{
    display: flex !important;
    align-items: center !important;
    flex-wrap: wrap !important;
    gap: 4px !important;
    margin: 0 !important;
    padding: 0 !important;
}

#posPaymentTypeMulti + .select2-container .select2-selection__choice
{
    position: relative !important;
    height: 26px !important;
    line-height: 24px !important;
    margin: 0 !important;
    padding: 0 8px 0 22px !important;
    border: 1px solid #cfd6df !important;
    border-radius: 4px !important;
    background: #f1f3f5 !important;
    color: #495057 !important;
    font-size: .82rem !important;
}

#posPaymentTypeMulti + .select2-container .select2-selection__choice__remove
{
    position: absolute !important;
    left: 6px !important;
    top: 50% !important;
    transform: translateY(-50%) !important;
    margin: 0 !important;
    padding: 0 !important;
    border: 0 !important;
    color: #6c757d !important;
    line-height: 1 !important;
}

#posPaymentTypeMulti + .select2-container.select2-container--focus .select2-selection--multiple,
#posPaymentTypeMulti + .select2-container.select2-container--open .select2-selection--multiple
{
    border-color: #86b7fe !important;
    box-shadow: none !important;
}

#posPaymentModalLayer .select2-container--open
{
    z-index: 5100 !important;
}

#posPaymentModalLayer .select2-results__option
{
    text-transform: uppercase;
}


.pos-split-status
{
    display: flex;
    justify-content: space-between;
    gap: 12px;
    font-size: .8rem;
    margin-top: 8px;
}


    .pos-split-status.valid
    {
        color: #0a8f58;
    }


    .pos-split-status.invalid
    {
        color: #dc3545;
    }

/* ==================================================
           EXACT WEB POS USER PROFILE DROPDOWN
           ================================================== */


.user-profile-dropdown
{
    position: relative;
    display: inline-flex;
    align-items: center;
}


.profile-btn
{
    border: none;
    background: none;
    cursor: pointer;
    padding: 0;
    margin: 0;
}


.profile-avatar
{
    border-radius: 50%;
    width: 40px;
    height: 40px;
    object-fit: cover;
}


.profile-menu
{
    position: absolute;
    top: 50px;
    right: 0;
    width: 300px;
    background: #fff;
    border-radius: 8px;
    box-shadow: 0 4px 6px rgba(0,0,0,.1);
    display: none;
    z-index: 10;
}


    .profile-menu .profile-header
    {
        text-align: center;
        padding: 15px;
    }


    .profile-menu .profile-avatar-lg
    {
        width: 80px;
        height: 80px;
        border-radius: 50%;
        object-fit: cover;
        margin-bottom: 10px;
    }


    .profile-menu h4
    {
        margin: 0;
        font-size: 1.1rem;
    }


    .profile-menu p
    {
        margin: 5px 0;
        color: #616161;
        font-size: .9rem;
    }


    .profile-menu hr
    {
        margin: 10px 0;
        border: none;
        border-top: 1px solid #e0e0e0;
    }


.profile-links
{
    padding: 0 15px;
}


.profile-link
{
    display: flex;
    width: 100%;
    text-decoration: none;
    color: #333;
    padding: 10px 0;
    font-size: .9rem;
    align-items: center;
    gap: 10px;
}


.profile-link-button
{
    border: 0;
    background: transparent;
    text-align: left;
}


.profile-link:hover:not(:disabled)
{
    color: #007bff;
}


.profile-link:disabled
{
    opacity: .55;
    cursor: default;
}


.user-profile-dropdown.active .profile-menu
{
    display: block;
}
</style>";
    }
}
