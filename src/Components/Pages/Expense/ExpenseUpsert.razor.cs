using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Expense;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Expense;

public partial class ExpenseUpsert : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private ExpenseLocalService ExpenseLocalService { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Parameter]
    public string? LocalId { get; set; }

    private ExpenseFormData? _formData;
    private ExpenseEditModel? _model;
    private LocalDefaultSetting? _defaultSetting;
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;

    /// <summary>
    /// "/expense/new" leaves LocalId empty; "/expense/edit/{LocalId}" sets it.
    /// </summary>
    private bool IsEdit => !string.IsNullOrWhiteSpace(LocalId);

    private string PageTitleText => IsEdit ? "Edit Expense" : "Add Expense";

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateExpenses");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditExpenses");

    /// <summary>
    /// One split per selected payment method. With a single method the Amount field is typed and
    /// is that split's amount; with several, each split is typed and Amount is their sum (the
    /// service stores the sum as the expense amount either way).
    /// </summary>
    private List<ExpensePaymentSplitEditModel> Splits => _model?.PaymentSplits ?? [];

    private bool IsSingleMethod => Splits.Count <= 1;

    /// <summary>
    /// The enabled methods, plus any method the loaded expense already uses that is no longer
    /// enabled (or a legacy joined label), so an edit never drops a split unseen.
    /// </summary>
    private List<string> PaymentMethodNames
    {
        get
        {
            var names = (_formData?.PaymentMethods ?? [])
                .Select(x => x.PaymentMethodName)
                .ToList();

            foreach (var split in Splits)
            {
                if (!names.Contains(split.PaymentMethodName, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(split.PaymentMethodName);
                }
            }

            return names;
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Rebuilt on every parameter change, so going from one expense to another (or to "new")
        // never shows the previous form or error.
        _loading = true;
        _error = string.Empty;
        _formData = null;
        _model = null;

        if (!(IsEdit ? CanEdit : CanCreate))
        {
            _error = IsEdit
                ? "You do not have permission to edit Expenses."
                : "You do not have permission to create Expenses.";
            _loading = false;
            return;
        }

        try
        {
            _defaultSetting = await DefaultSettingLocalService.GetAsync();

            var formData = await ExpenseLocalService.GetFormDataAsync(IsEdit ? LocalId : null);

            // A missing or locally deleted expense comes back as null: only the error is shown.
            if (formData == null)
            {
                _error = "Expense not found.";
                return;
            }

            _formData = formData;
            _model = formData.Model;

            if (_model.PaymentSplits.Count > 0)
            {
                _model.Amount = RoundMoney(_model.PaymentSplits.Sum(x => x.Amount));
            }
        }
        catch
        {
            _error = "Unable to load Expense form.";
        }
        finally
        {
            _loading = false;
        }
    }

    private bool IsPaymentMethodSelected(string name) =>
        Splits.Any(x => string.Equals(x.PaymentMethodName, name, StringComparison.OrdinalIgnoreCase));

    private static string PaymentMethodInputId(int index) => $"expense-payment-method-{index}";

    /// <summary>
    /// A checked method gets a split; an unchecked one loses it. Going from one method to two, the
    /// first split keeps the typed Amount and the new one starts at 0; Amount then follows the sum.
    /// </summary>
    private void PaymentMethodChanged(string name, ChangeEventArgs args)
    {
        if (_model == null)
        {
            return;
        }

        if (args.Value is bool selected && selected)
        {
            if (!IsPaymentMethodSelected(name))
            {
                _model.PaymentSplits.Add(new ExpensePaymentSplitEditModel
                {
                    PaymentMethodName = name,
                    Amount = 0m
                });
            }
        }
        else
        {
            _model.PaymentSplits.RemoveAll(x =>
                string.Equals(x.PaymentMethodName, name, StringComparison.OrdinalIgnoreCase));
        }

        RecomputeAmount();
    }

    /// <summary>
    /// Only typed with a single method: the amount is that method's split.
    /// </summary>
    private void AmountChanged(ChangeEventArgs args)
    {
        if (_model == null || !IsSingleMethod)
        {
            return;
        }

        _model.Amount = ParseMoney(args.Value);

        if (_model.PaymentSplits.Count == 1)
        {
            _model.PaymentSplits[0].Amount = _model.Amount;
        }
    }

    private void SplitAmountChanged(ExpensePaymentSplitEditModel split, ChangeEventArgs args)
    {
        split.Amount = ParseMoney(args.Value);
        RecomputeAmount();
    }

    /// <summary>
    /// 0 or a blank value clears the account, which the service refuses for a bank transfer.
    /// </summary>
    private static void SplitBankChanged(ExpensePaymentSplitEditModel split, ChangeEventArgs args)
    {
        split.BankAccountId = int.TryParse(args.Value?.ToString(), out var id) && id > 0
            ? id
            : null;
    }

    private void RecomputeAmount()
    {
        if (_model != null && _model.PaymentSplits.Count > 0)
        {
            _model.Amount = RoundMoney(_model.PaymentSplits.Sum(x => x.Amount));
        }
    }

    private async Task SaveAsync()
    {
        if (_saving || _model == null)
        {
            return;
        }

        // Checked again at save time: the session may have changed since the page loaded.
        if (!(IsEdit ? CanEdit : CanCreate))
        {
            return;
        }

        _saving = true;
        _error = string.Empty;

        try
        {
            var result = await ExpenseLocalService.SaveAsync(_model);

            if (!result.Success)
            {
                await ShowErrorAsync(result.Message);
                return;
            }

            // Toasts sit outside the app's root element, so this one stays up on the list.
            await JS.InvokeVoidAsync("mirelinToast.success", result.Message, "Success!", "expense");
            Navigation.NavigateTo("/expenses");
        }
        catch
        {
            await ShowErrorAsync("There was an issue saving the Expense.");
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task ShowErrorAsync(string message)
    {
        _error = message;
        await JS.InvokeVoidAsync("mirelinToast.error", message, "Error!", "expense");
    }

    private void BackToList()
    {
        if (!_saving)
        {
            Navigation.NavigateTo("/expenses");
        }
    }

    /// <summary>
    /// The same test ExpenseLocalService applies: only a "Bank Transfer" split (any case, spaces
    /// ignored) keeps a bank account, so only that one asks for it.
    /// </summary>
    private static bool RequiresBankAccount(string? name) =>
        (name ?? string.Empty).Replace(" ", string.Empty).Trim()
            .Equals("banktransfer", StringComparison.OrdinalIgnoreCase);

    private string FormatMoney(decimal value) =>
        DefaultSettingLocalService.FormatMoney(value, _defaultSetting);

    private static decimal ParseMoney(object? value)
    {
        var parsed = decimal.TryParse(value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0m;

        return parsed < 0m ? 0m : RoundMoney(parsed);
    }

    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Invariant dot and no trailing zeros, readable by input type=number on any locale; 0 is left
    /// blank so the placeholder shows and typing does not start after a "0".
    /// </summary>
    private static string ToInputNumber(decimal value) =>
        value == 0m ? string.Empty : value.ToString("0.##", CultureInfo.InvariantCulture);
}
