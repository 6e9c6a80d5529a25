/*
 * Lets a user create a new unit or edit an existing one, with both routes served by one Blazor
 * component. OnParametersSetAsync checks the user's role or permission, then either starts a blank
 * UnitEditModel or loads one through UnitLocalService. BuildRenderTree reads the shared fields
 * _loading, _error, _model and _saving to choose between a spinner, an error alert and the form. A
 * valid submit runs SaveAsync, which saves through the service, shows a toast through JavaScript
 * interop and returns to the unit list on success.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Unit;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Unit;

namespace Mirelin.Maui.Components.Pages.Unit
{
    /// <summary>
    /// On the "new" route ServerId keeps its default of 0, so IsEdit is false; an edit URL with id
    /// 0 is also treated as a create.
    /// </summary>
    [Route("/unit/new")]
    [Route("/unit/edit/{ServerId:int}")]
    public class UnitUpsert : ComponentBase
    {
        /// <summary>
        /// Null when permission is denied or the unit is not found; rendering then stops after the
        /// header and error alert.
        /// </summary>
        private UnitEditModel? _model;
        /// <summary>
        /// Starts true so that a render during the awaited load in OnParametersSetAsync shows the
        /// spinner instead of an empty form.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Blocks a second SaveAsync and navigation back to the list while a save runs, and
        /// disables both form buttons.
        /// </summary>
        private bool _saving;
        private string _error = string.Empty;

        [Inject]
        private IJSRuntime JS { get; set; } = default!;

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;

        [Inject]
        private AuthSession AuthSession { get; set; } = default!;

        [Inject]
        private UnitLocalService UnitLocalService { get; set; } = default!;

        [Parameter]
        public int ServerId { get; set; }

        private bool IsEdit => ServerId != 0;

        private string PageTitleText => IsEdit
            ? "Edit Unit"
            : "Add Unit";

        /// <summary>
        /// True for the Admin role or for users holding the create permission; CanEdit follows the
        /// same pattern with the edit permission.
        /// </summary>
        private bool CanCreate
            => AuthSession.IsInRole("Admin")
            || AuthSession.HasPermission("CanCreateUnits");

        private bool CanEdit
            => AuthSession.IsInRole("Admin")
            || AuthSession.HasPermission("CanEditUnits");

        /// <summary>
        /// Runs again whenever the route parameter changes, for example going from edit/5 to edit/6
        /// on the same component, so loading and error state are reset first.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            _loading = true;
            _error = string.Empty;

            // Permission is checked before any load, so a denied user never triggers a service
            // call.
            if (IsEdit && !CanEdit)
            {
                _error = "You do not have permission to edit Units.";
                _model = null;
                _loading = false;
                return;
            }

            if (!IsEdit && !CanCreate)
            {
                _error = "You do not have permission to create Units.";
                _model = null;
                _loading = false;
                return;
            }

            if (!IsEdit)
            {
                _model = new UnitEditModel();
                _loading = false;
                return;
            }

            // A null result means the unit was not found; the spinner stays up until this await
            // completes.
            _model = await UnitLocalService.GetForEditAsync(ServerId);

            if (_model == null)
                _error = "Unit not found.";

            _loading = false;
        }

        /// <summary>
        /// Called by EditForm only after validation succeeds.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_saving || _model == null)
                return;

            // Applies the same permission rules as OnParametersSetAsync; a refused save returns
            // silently and leaves no error message.
            if (IsEdit && !CanEdit)
                return;

            if (!IsEdit && !CanCreate)
                return;

            _saving = true;
            _error = string.Empty;

            try
            {
                UnitSaveResult result =
                    await UnitLocalService.SaveAsync(_model);

                // On failure the service message goes to both the alert and an error toast, and
                // the return skips navigation while finally still clears _saving.
                if (!result.Success)
                {
                    _error = result.Message;

                    await JS.InvokeVoidAsync(
                        "mirelinToast.error",
                        result.Message,
                        "Error!",
                        "unit");

                    return;
                }

                // The success text is chosen by IsEdit, so a ServerId of 7 gives "Unit Updated
                // Successfully!".
                await JS.InvokeVoidAsync(
                    "mirelinToast.success",
                    IsEdit
                        ? "Unit Updated Successfully!"
                        : "Unit Created Successfully!",
                    "Success!",
                    "unit");

                // Navigates inside the app without a full page reload and adds a history entry.
                Navigation.NavigateTo(
                    "/units",
                    forceLoad: false,
                    replace: false);
            }
            catch
            {
                // Any exception from the service or from the toast calls above ends here with a
                // generic message; if this error toast throws as well, the exception leaves the
                // method after finally runs.
                _error = "There was an issue saving the Unit.";

                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _error,
                    "Error!",
                    "unit");
            }
            finally
            {
                // Runs on every path, including the early return on failure, so the buttons become
                // usable again.
                _saving = false;
            }
        }

        /// <summary>
        /// Shared by the breadcrumb link, the Unit List button and Cancel; it does nothing while a
        /// save is running.
        /// </summary>
        private void BackToList()
        {
            if (_saving)
                return;

            Navigation.NavigateTo(
                "/units",
                forceLoad: false,
                replace: false);
        }

        /// <summary>
        /// The render tree is built by hand, and each sequence number identifies a fixed source
        /// position that the renderer uses to match frames between renders, so new entries need
        /// unused numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // PageTitle sets the browser document title to the same text as the heading and
            // breadcrumb.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent",
                (RenderFragment)(title => title.AddContent(2, PageTitleText)));
            builder.CloseComponent();

            // Header card with breadcrumb and list button
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "card-body px-4 py-3");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");

            builder.OpenElement(9, "div");
            builder.OpenElement(10, "h4");
            builder.AddAttribute(11, "class", "fw-semibold mb-2");
            builder.AddContent(12, PageTitleText);
            builder.CloseElement();

            builder.OpenElement(13, "nav");
            builder.AddAttribute(14, "aria-label", "breadcrumb");
            builder.OpenElement(15, "ol");
            builder.AddAttribute(16, "class", "breadcrumb mb-0");

            builder.OpenElement(17, "li");
            builder.AddAttribute(18, "class", "breadcrumb-item");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "btn btn-link p-0 text-muted text-decoration-none");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddContent(23, "Units");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "li");
            builder.AddAttribute(25, "class", "breadcrumb-item active");
            builder.AddContent(26, PageTitleText);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddMarkupContent(31, "<span class=\"me-2\"><i class=\"ti ti-list-details fs-5\"></i></span>\n                Unit List\n            ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The alert covers both permission or not-found errors and save errors; after a failed
            // save the form stays visible below it.
            if (!string.IsNullOrWhiteSpace(_error))
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "alert alert-danger");
                builder.AddContent(34, _error);
                builder.CloseElement();
            }

            // While loading, only the header, any error and the spinner are rendered.
            if (_loading)
            {
                builder.AddMarkupContent(35,
                    "<div class=\"card mt-4 border border-secondary rounded\"><div class=\"card-body d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div></div>");
                return;
            }

            if (_model == null)
                return;

            // The lambdas below capture this local copy, so binding and validation expressions
            // refer to the model instance that was rendered.
            UnitEditModel model = _model;

            builder.OpenComponent<EditForm>(36);
            builder.AddAttribute(37, "Model", model);
            builder.AddAttribute(38, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
            // The EditContext argument is not used; the form content depends only on model and
            // _saving.
            builder.AddAttribute(39, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            {
                // Checks the data annotation attributes on UnitEditModel before OnValidSubmit
                // fires, and feeds the ValidationMessage below.
                form.OpenComponent<DataAnnotationsValidator>(40);
                form.CloseComponent();

                form.OpenElement(41, "div");
                form.AddAttribute(42, "class", "card mt-4 border border-secondary rounded");
                form.OpenElement(43, "div");
                form.AddAttribute(44, "class", "card-body p-4");

                form.OpenElement(45, "div");
                form.AddAttribute(46, "class", "row");
                form.OpenElement(47, "div");
                form.AddAttribute(48, "class", "col-md-12 mb-3");
                form.AddMarkupContent(49, "<label class=\"form-label mb-2\">\n                            Unit Name\n                            <span class=\"text-danger\">*</span></label>");

                form.OpenComponent<InputText>(50);
                form.AddAttribute(51, "class", "form-control");
                // The maxlength attribute limits typing in the browser only; a server-side limit
                // depends on the model's validation attributes.
                form.AddAttribute(52, "maxlength", "100");
                form.AddAttribute(53, "Value", model.UnitName);
                // ValueChanged writes the typed text back into the model, and ValueExpression
                // names the field so that validation messages are linked to UnitName.
                form.AddAttribute(54, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => model.UnitName = value));
                form.AddAttribute(55, "ValueExpression",
                    (Expression<Func<string>>)(() => model.UnitName));
                form.CloseComponent();

                form.OpenComponent<ValidationMessage<string>>(56);
                form.AddAttribute(57, "For",
                    (Expression<Func<string>>)(() => model.UnitName));
                form.CloseComponent();

                form.CloseElement();
                form.CloseElement();

                form.OpenElement(58, "div");
                form.AddAttribute(59, "class", "d-flex justify-content-end gap-3 mt-4");

                form.OpenElement(60, "button");
                form.AddAttribute(61, "type", "submit");
                form.AddAttribute(62, "class", "btn btn-primary");
                // While saving, the submit button is disabled and reads "Processing...", which
                // together with the _saving guard prevents duplicate saves.
                form.AddAttribute(63, "disabled", _saving);
                form.AddContent(64, _saving ? "Processing..." : "Submit");
                form.CloseElement();

                form.OpenElement(65, "button");
                form.AddAttribute(66, "type", "button");
                form.AddAttribute(67, "class", "btn btn-light-danger text-danger");
                form.AddAttribute(68, "disabled", _saving);
                form.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                form.AddContent(70, "Cancel");
                form.CloseElement();

                form.CloseElement();

                form.CloseElement();
                form.CloseElement();
            }));
            builder.CloseComponent();
        }
    }
}
