/*
 * Models a delivery note in three shapes: the form being edited, an offline pending payload with
 * the same header fields, and a list row. It also holds the rules for the note's money and
 * validation. DeliveryNoteCalculationHelper.Recalculate writes each line's Subtotal and the note's
 * TotalAmount back into the edit model, and Validate returns the first problem message or null.
 * Load and save results report success or a message through Ok and Fail factories.
 */
namespace Mirelin.Maui.Models.DeliveryNote;

public sealed class DeliveryNoteEditModel
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public int CustomerId { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public decimal DeliveryCharge { get; set; }
    public decimal AdditionalCharges { get; set; }
    public decimal HandlingCost { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    /// <summary>
    /// New notes start with status "Pending", which is one of the AllowedStatuses values, so a
    /// fresh model passes the status check in Validate.
    /// </summary>
    public string DeliveryStatus { get; set; } = "Pending";
    public string? PaymentMethod { get; set; }
    public string? RiderName { get; set; }
    public string? RiderLicenseNumber { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedDate { get; set; }
    public List<DeliveryNoteEditLineModel> Details { get; set; } = new();
}

public sealed class DeliveryNoteFormOption
{
    public int Id { get; set; }
    public string Text { get; set; } = string.Empty;
}

public sealed class DeliveryNoteFormLoadResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public DeliveryNoteEditModel? Model { get; init; }
    public List<DeliveryNoteFormOption> Customers { get; init; } = new();
    public IReadOnlyList<string> Statuses { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Ok assigns the given lists directly. Fail leaves Model null, Customers an empty list and
    /// Statuses an empty array, so readers must check Success first.
    /// </summary>
    public static DeliveryNoteFormLoadResult Ok(
        DeliveryNoteEditModel model,
        List<DeliveryNoteFormOption> customers,
        IReadOnlyList<string> statuses) =>
        new()
        {
            Success = true,
            Model = model,
            Customers = customers,
            Statuses = statuses,
        };

    public static DeliveryNoteFormLoadResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class DeliveryNoteSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string LocalId { get; init; } = string.Empty;

    public static DeliveryNoteSaveResult Ok(string localId) =>
        new() { Success = true, LocalId = localId };

    public static DeliveryNoteSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class DeliveryNotePendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public int CustomerId { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public decimal DeliveryCharge { get; set; }
    public decimal AdditionalCharges { get; set; }
    public decimal HandlingCost { get; set; }
    public decimal TotalAmount { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public string DeliveryStatus { get; set; } = "Pending";
    public string? PaymentMethod { get; set; }
    public string? RiderName { get; set; }
    public string? RiderLicenseNumber { get; set; }
    public string? Remarks { get; set; }
    public DateTime CreatedDate { get; set; }
    public List<DeliveryNotePendingDetail> Details { get; set; } = new();
}

public static class DeliveryNoteCalculationHelper
{
    /// <summary>
    /// Validate matches against this list with an exact, case-sensitive comparison, so "pending" or
    /// "Delivered " with a trailing space is rejected.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedStatuses =
        new[] { "Pending", "In Transit", "Delivered", "Cancelled" };

    /// <summary>
    /// Tax is a percent of the undiscounted amount, and the discount is subtracted as a flat sum.
    /// For UnitPrice 10, Quantity 3, Discount 2 and Tax 5, the amount is 30, the tax 1.5 and the
    /// subtotal 29.50. A discount larger than amount plus tax clamps the result to 0 instead of
    /// going negative, and rounding to 2 places happens last.
    /// </summary>
    public static decimal CalculateLineSubtotal(DeliveryNoteEditLineModel line)
    {
        decimal amount = line.UnitPrice * line.Quantity;
        decimal taxAmount = line.Tax / 100m * amount;
        return RoundMoney(Math.Max(amount - line.Discount + taxAmount, 0m));
    }

    /// <summary>
    /// Overwrites every line's Subtotal before summing, so old subtotals never reach the total. It
    /// sums all Details lines, including ones with a blank ItemName that Validate ignores, then
    /// adds the three charges. For example, lines of 29.50 and 10 plus charges of 5, 0 and 1.25
    /// give 45.75.
    /// </summary>
    public static void Recalculate(DeliveryNoteEditModel model)
    {
        foreach (DeliveryNoteEditLineModel line in model.Details)
            line.Subtotal = CalculateLineSubtotal(line);

        model.TotalAmount = RoundMoney(
            model.Details.Sum(x => x.Subtotal)
            + model.DeliveryCharge
            + model.AdditionalCharges
            + model.HandlingCost);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a note missing both customer and
    /// location reports only the customer. A CustomerId of 0 counts as no selection.
    /// </summary>
    public static string? Validate(DeliveryNoteEditModel model)
    {
        if (model.CustomerId == 0)
            return "Please select a Customer.";
        if (string.IsNullOrWhiteSpace(model.DeliveryLocation))
            return "Delivery Location is required.";
        if (!AllowedStatuses.Contains(model.DeliveryStatus))
            return "Please select a valid Delivery Status.";
        if (model.DeliveryCharge < 0)
            return "Delivery Charge cannot be negative.";
        if (model.AdditionalCharges < 0)
            return "Additional Charges cannot be negative.";
        if (model.HandlingCost < 0)
            return "Handling Cost cannot be negative.";
        // A null Remarks makes the comparison false and passes. Only the trimmed length counts, so
        // surrounding spaces do not push text over 500.
        if (model.Remarks?.Trim().Length > 500)
            return "Remarks cannot exceed 500 characters.";

        // Lines with a blank ItemName are skipped here, so they neither count toward the one-item
        // minimum nor have their numbers checked.
        List<DeliveryNoteEditLineModel> lines = model.Details
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemName))
            .ToList();

        if (lines.Count == 0)
            return "Please add at least one Item.";

        foreach (DeliveryNoteEditLineModel line in lines)
        {
            if (line.Quantity <= 0)
                return $"Quantity must be greater than 0 for {line.ItemName}.";
            if (line.UnitPrice < 0)
                return $"Unit Price cannot be negative for {line.ItemName}.";
            if (line.Discount < 0)
                return $"Discount cannot be negative for {line.ItemName}.";
            if (line.Tax < 0)
                return $"Vat cannot be negative for {line.ItemName}.";
        }

        return null;
    }

    /// <summary>
    /// AwayFromZero turns 2.345 into 2.35 and -2.345 into -2.35, where the default banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}

public sealed class DeliveryNoteListItem
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string DeliveryLocation { get; set; } = string.Empty;
    public string DeliveryStatus { get; set; } = string.Empty;
    public string RiderName { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
}
