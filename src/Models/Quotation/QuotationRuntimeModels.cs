/*
 * Defines the data shapes for one quotation's load, edit, local save and print steps. A form load
 * returns a QuotationFormLoadResult: on success it carries a QuotationEditModel plus picker lists
 * of QuotationFormOption, and both outcomes carry the status list. A QuotationPendingPayload
 * repeats the edit model's header fields and lines as QuotationPendingDetail rows, without the
 * creator fields. A local save reports back through QuotationSaveResult. QuotationPrintModel adds
 * resolved customer, store and bank text, and derives its display flags and line total from its
 * Details.
 */
using Mirelin.Maui.Services.Quotation;

namespace Mirelin.Maui.Models.Quotation;

/// <summary>
/// Holds form state; a new instance starts with today's date, status "Sent" and an empty, non-null
/// Details list.
/// </summary>
public sealed class QuotationEditModel
{
    public string? LocalId { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    /// <summary>
    /// DateTime.Today is read when each instance is created, so the default is the local date at
    /// midnight at that moment.
    /// </summary>
    public DateTime QuotationDate { get; set; } = DateTime.Today;
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// The pending payload defaults this field to an empty string, so "Sent" survives only if the
    /// value is copied across.
    /// </summary>
    public string QuotationStatus { get; set; } = "Sent";
    public string? PaymentType { get; set; }
    public int BankAccountId { get; set; }
    public string? Note { get; set; }
    public string? CreatedbyUserId { get; set; }
    public string? CreatedbyName { get; set; }
    public List<QuotationEditLineModel> Details { get; set; } = new();
}

/// <summary>
/// An Id/Text pair for a picker; IsAvailable starts true, so an option built without setting it
/// counts as available.
/// </summary>
public sealed class QuotationFormOption
{
    public int Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsAvailable { get; set; } = true;
}

/// <summary>
/// Both factories fill Statuses from QuotationCalculationHelper.Statuses, so a failed load still
/// supplies the status list.
/// </summary>
public sealed class QuotationFormLoadResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public QuotationEditModel? Model { get; init; }
    public List<QuotationFormOption> Customers { get; init; } = new();
    public List<QuotationFormOption> Stores { get; init; } = new();
    public List<QuotationFormOption> BankAccounts { get; init; } = new();
    public IReadOnlyList<string> Statuses { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The caller's lists are stored by reference, not copied, so later changes to those lists show
    /// up in the result.
    /// </summary>
    public static QuotationFormLoadResult Ok(
        QuotationEditModel model,
        List<QuotationFormOption> customers,
        List<QuotationFormOption> stores,
        List<QuotationFormOption> bankAccounts) => new()
        {
            Success = true,
            Model = model,
            Customers = customers,
            Stores = stores,
            BankAccounts = bankAccounts,
            Statuses = QuotationCalculationHelper.Statuses,
        };

    /// <summary>
    /// On failure Model stays null and the three option lists stay empty.
    /// </summary>
    public static QuotationFormLoadResult Fail(string message) => new()
    {
        Success = false,
        Message = message,
        Statuses = QuotationCalculationHelper.Statuses,
    };
}

/// <summary>
/// LocalId and QuotationStatus default to empty strings rather than null.
/// </summary>
public sealed class QuotationPendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public DateTime QuotationDate { get; set; }
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string QuotationStatus { get; set; } = string.Empty;
    public string? PaymentType { get; set; }
    public int BankAccountId { get; set; }
    public string? Note { get; set; }
    public List<QuotationPendingDetail> Details { get; set; } = new();
}

/// <summary>
/// Subtotal is stored as given; nothing here computes it from price, quantity, discount or tax.
/// </summary>
public sealed class QuotationPendingDetail
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}

public sealed class QuotationSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? LocalId { get; init; }
    public string? OperationType { get; init; }

    /// <summary>
    /// The message depends on an exact, case-sensitive match with "Create": "Create" gives the
    /// saved text, while "Update" or "create" gives the updated text.
    /// </summary>
    public static QuotationSaveResult Ok(string localId, string operationType) => new()
    {
        Success = true,
        Message = operationType == "Create" ? "Quotation saved locally." : "Quotation updated locally.",
        LocalId = localId,
        OperationType = operationType,
    };

    /// <summary>
    /// LocalId and OperationType stay null on failure.
    /// </summary>
    public static QuotationSaveResult Fail(string message) => new() { Success = false, Message = message };
}

public sealed class QuotationPrintModel
{
    public int? ServerId { get; set; }
    public string LocalId { get; set; } = string.Empty;
    public DateTime QuotationDate { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public string QuotationStatus { get; set; } = string.Empty;
    public string? Note { get; set; }
    public int BankAccountId { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string BankAccountNumber { get; set; } = string.Empty;
    public string BankAccountHolderName { get; set; } = string.Empty;
    public List<QuotationPrintDetailModel> Details { get; set; } = new();

    /// <summary>
    /// True when at least one line has a discount above zero; an empty list, or lines with only
    /// zero or negative discounts, gives false.
    /// </summary>
    public bool ShowDiscount => Details.Any(x => x.LineDiscount > 0);
    public bool ShowTax => Details.Any(x => x.Tax > 0);
    /// <summary>
    /// Adds the stored line Subtotals only, so lines of 100 and 50.5 give 150.5 whatever OrderTax,
    /// Discount and ShippingCost are; no lines gives 0.
    /// </summary>
    public decimal DetailSubtotal => Details.Sum(x => x.Subtotal);
}
