/*
 * Computes quotation money values and checks a quotation edit model before it is saved. Line
 * subtotals feed the order total. Recalculate first writes each line's Subtotal, then sums those
 * stored Subtotals into TotalCost, so CalculateTotal relies on Subtotal already being current.
 * Validate returns the message for the first rule that fails, or null when all pass. On the path
 * where every check passes, it calls Recalculate, so it changes the model it is checking.
 */
using Mirelin.Maui.Models.Quotation;

namespace Mirelin.Maui.Services.Quotation;

public static class QuotationCalculationHelper
{
    /// <summary>
    /// Validate accepts a status only when it equals one of these entries exactly, using
    /// case-sensitive ordinal comparison.
    /// </summary>
    public static IReadOnlyList<string> Statuses { get; } =["Sent", "Pending", "Approved", "Rejected", "In Progress", "Under Review", "Cancelled", "Accepted", "Declined", "Awaiting Payment", "Completed", "Closed", "Expired", "Draft"];

    /// <summary>
    /// Rounds to two decimal places, with halves moving away from zero: 2.345 becomes 2.35 and
    /// -2.345 becomes -2.35.
    /// </summary>
    public static decimal RoundMoney(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static decimal CalculateLineSubtotal(
        decimal netUnitPrice,
        int quantity,
        decimal lineDiscount,
        decimal taxPercent)
    {
        decimal gross = netUnitPrice * quantity;
        // Tax is taken on the gross amount before the line discount is subtracted. Example: price
        // 10, quantity 3, discount 5 and tax 15 give gross 30, tax 4.5 and a subtotal of 29.50.
        decimal tax = (taxPercent / 100m) * gross;

        return RoundMoney(gross - lineDiscount + tax);
    }

    public static decimal CalculateLineSubtotal(
        QuotationEditLineModel line)
    {
        return CalculateLineSubtotal(
            line.NetUnitPrice,
            line.Quantity,
            line.LineDiscount,
            line.Tax);
    }

    public static decimal CalculateTotal(
        IEnumerable<QuotationEditLineModel> details,
        decimal orderTax,
        decimal discount,
        decimal shippingCost)
    {
        // Sums the stored Subtotal values without recomputing them, so the total is only as
        // current as the subtotals, which Recalculate refreshes first.
        decimal detailTotal =
            details.Sum(x => x.Subtotal);

        // Order tax is a percentage of the line total, while discount and shipping are flat
        // amounts applied afterwards. Example: lines totalling 100, tax 5, discount 10 and
        // shipping 7 give 102.00.
        decimal orderTaxAmount =
            (orderTax / 100m) * detailTotal;

        decimal total =
            detailTotal
            + orderTaxAmount
            - discount
            + shippingCost;

        return RoundMoney(total);
    }

    public static void Recalculate(
        QuotationEditModel model)
    {
        foreach (QuotationEditLineModel line
                 in model.Details)
        {
            line.Subtotal =
                CalculateLineSubtotal(line);
        }

        model.TotalCost =
            CalculateTotal(
                model.Details,
                model.OrderTax,
                model.Discount,
                model.ShippingCost);
    }

    public static string? Validate(
        QuotationEditModel model)
    {
        if (model.QuotationDate == default)
            return "Quotation Date is required.";

        if (model.CustomerId == 0)
            return "Customer is required.";

        if (model.StoreId <= 0)
            return "Store is required.";

        if (model.BankAccountId <= 0)
            return "Bank Account is required.";

        if (string.IsNullOrWhiteSpace(
                model.QuotationStatus)
            || !Statuses.Contains(
                model.QuotationStatus,
                StringComparer.Ordinal))
        {
            return "Quotation Status is invalid.";
        }

        if (model.OrderTax < 0m)
            return "Order VAT must be a valid number.";

        if (model.Discount < 0m)
            return "Order Discount must be a valid number.";

        if (model.ShippingCost < 0m)
            return "Shipping Cost must be a valid number.";

        if ((model.Note?.Length ?? 0) > 500)
            return "Note cannot exceed 500 characters.";

        // Lines with a blank product name are left out of the checks below, but Recalculate later
        // still sums every line in Details.
        var realLines =
            model.Details
                .Where(x =>
                    !string.IsNullOrWhiteSpace(
                        x.ProductName))
                .ToList();

        if (realLines.Count == 0)
            return "Please add at least one Product.";

        foreach (
            QuotationEditLineModel line
            in realLines)
        {
            if (string.IsNullOrWhiteSpace(
                    line.ProductName))
            {
                return "Product Name is required.";
            }

            if (line.NetUnitPrice < 0m)
            {
                return $"Net Unit Price cannot be negative for {line.ProductName}.";
            }

            if (line.Quantity <= 0)
            {
                return $"Quantity must be at least 1 for {line.ProductName}.";
            }

            if (line.LineDiscount < 0m)
            {
                return $"Line Discount cannot be negative for {line.ProductName}.";
            }

            if (line.Tax < 0m)
            {
                return $"VAT cannot be negative for {line.ProductName}.";
            }

            // Every field on a line can pass its own check while the subtotal is still negative,
            // for example when the line discount exceeds gross plus tax.
            if (CalculateLineSubtotal(line) < 0m)
            {
                return $"Subtotal cannot be negative for {line.ProductName}.";
            }
        }

        // Runs only after every line has passed, and overwrites Subtotal on each line and
        // TotalCost on the model.
        Recalculate(model);

        if (model.TotalCost < 0m)
            return "Total Cost cannot be negative.";

        return null;
    }
}
