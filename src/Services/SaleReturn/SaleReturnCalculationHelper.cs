/*
 * Recomputes the money totals of a sale return being edited by scaling each line and the order
 * discount by the share of the original sale being returned. Recalculate first clamps and prorates
 * every line through RecalculateLine. It then derives the discount, tax, refund and paid amount
 * from the summed line subtotals, rounding each amount to cents with RoundMoney.
 */
using Mirelin.Maui.Models.SaleReturn;

namespace Mirelin.Maui.Services.SaleReturn;

public static class SaleReturnCalculationHelper
{
    public static void Recalculate(SaleReturnEditModel model)
    {
        if (model is null)
            return;

        decimal subtotal = 0;

        foreach (var line in model.Details)
        {
            RecalculateLine(line);
            subtotal += line.Subtotal;
        }

        // The order discount is prorated by returned subtotal over original subtotal: a discount
        // of 10 on an original 200, with 50 returned, gives 2.50.
        model.TotalDiscount = model.OriginalSaleSubtotalSum > 0
            ? RoundMoney(model.OriginalOrderDiscount * subtotal / model.OriginalSaleSubtotalSum)
            : 0;

        model.ReturnTax = model.OriginalOrderTax;
        model.ShippingCost = 0;

        // ReturnTax is a percentage, so 8 on a subtotal of 50 gives 4.00.
        var taxAmount = RoundMoney(model.ReturnTax / 100m * subtotal);

        model.TotalRefund = RoundMoney(
            Math.Max(subtotal + taxAmount - model.TotalDiscount, 0));

        // Only Refunded and AccountCredit count as paid out in full; any other status leaves
        // PaidAmount at zero.
        if (string.Equals(model.PaymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase)
            || string.Equals(model.PaymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase))
        {
            model.PaidAmount = model.TotalRefund;
        }
        else
        {
            model.PaidAmount = 0;
        }

        model.RefundBalance = 0;
    }

    public static void RecalculateLine(SaleReturnEditLineModel line)
    {
        if (line is null)
            return;

        if (line.Quantity < 0)
            line.Quantity = 0;

        if (line.Quantity > line.SaleQty)
            line.Quantity = line.SaleQty;

        if (line.SaleQty <= 0 || line.Quantity <= 0)
        {
            line.Discount = 0m;
            line.Subtotal = 0m;
            return;
        }

        // Returning 2 of 4 units gives a ratio of 0.5, which halves the original line discount and
        // subtotal.
        var ratio = line.Quantity / line.SaleQty;

        line.Discount = RoundMoney(line.OriginalDiscount * ratio);
        line.Subtotal = RoundMoney(line.OriginalLineSubtotal * ratio);
    }

    public static decimal RoundMoney(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
