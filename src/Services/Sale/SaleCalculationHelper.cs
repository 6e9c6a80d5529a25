/*
 * Computes sale money values: line and bonus subtotals, the order total, a customer bonus, which
 * price a user may set, how a new sale's payment is split between advance balance and entered
 * amount, and capping payment splits. All methods are static and share no state. CalculateTotal
 * and CalculateCustomerBonus read each line's stored Subtotal, so it must be refreshed before
 * totalling. Money results are clamped at zero.
 */
using Mirelin.Maui.Models.Sale;

namespace Mirelin.Maui.Services.Sale;

public static class SaleCalculationHelper
{
    public static decimal CalculateLineSubtotal(decimal quantity, decimal netUnitPrice, decimal discount, decimal tax)
    {
        // A zero or negative quantity counts as one; e.g. quantity 2, price 10, discount 3, tax 5
        // gives gross 20, tax 1, subtotal 18.
        var safeQuantity = quantity <= 0 ? 1 : quantity;
        var gross = safeQuantity * netUnitPrice;
        // Tax is taken on the gross before the discount is subtracted.
        var taxAmount = (tax / 100m) * gross;
        return Math.Max(gross - discount + taxAmount, 0);
    }

    public static decimal CalculateLineSubtotal(SaleEditLineModel line)
    {
        return CalculateLineSubtotal(line.Quantity, line.NetUnitPrice, line.Discount, line.Tax);
    }

    public static decimal CalculateTotal(IEnumerable<SaleEditLineModel> details, decimal orderTax, decimal discount, decimal shippingCost)
    {
        // Order tax is a percentage of the summed line subtotals; e.g. subtotal 100, tax 10,
        // discount 5, shipping 2 gives 107.
        var subtotal = details.Sum(x => x.Subtotal);
        var orderTaxAmount = (orderTax / 100m) * subtotal;
        return Math.Max(subtotal + orderTaxAmount - discount + shippingCost, 0);
    }

    public static decimal CalculateCustomerBonus(IEnumerable<SaleEditLineModel> details)
    {
        var bonus = 0m;
        foreach (var item in details)
        {
            // Lines without a positive bonus percent and subtotal add nothing; subtotal 200 at 2.5
            // percent adds 5.
            if (item.BonusPercent <= 0 || item.Subtotal <= 0)
            {
                continue;
            }

            bonus += item.Subtotal * (item.BonusPercent / 100m);
        }

        return Math.Max(bonus, 0);
    }

    public static decimal CalculateBonusSubtotal(decimal quantity, decimal bonusUnitPrice, decimal discount, decimal tax)
    {
        // A non-positive bonus unit price yields zero; otherwise the arithmetic matches
        // CalculateLineSubtotal.
        if (bonusUnitPrice <= 0)
        {
            return 0;
        }

        var safeQuantity = quantity <= 0 ? 1 : quantity;
        var gross = safeQuantity * bonusUnitPrice;
        var taxAmount = (tax / 100m) * gross;
        return Math.Max(gross - discount + taxAmount, 0);
    }

    public static decimal ResolveSalePrice(
        decimal requestedPrice,
        decimal productPrice,
        bool priceLocked,
        bool isAdmin,
        bool canEditSalePrice,
        decimal? existingSalePrice = null)
    {
        // Non-admins get the requested price only with edit rights on an unlocked price, otherwise
        // an existing sale price if given, else the product price.
        if (isAdmin)
        {
            return requestedPrice;
        }

        if (canEditSalePrice && !priceLocked)
        {
            return requestedPrice;
        }

        if (existingSalePrice.HasValue)
        {
            return existingSalePrice.Value;
        }

        return productPrice;
    }

    public static SaleCreatePaymentResult CalculateCreatePayment(
        int customerId,
        decimal customerBalance,
        decimal totalCost,
        decimal enteredPayment)
    {
        totalCost = Math.Max(totalCost, 0m);
        enteredPayment = Math.Max(enteredPayment, 0m);

        // For customer id 1, which the failure message calls walk-in, the payment must match the
        // total within half a cent.
        if (customerId == 1 && Math.Abs(enteredPayment - totalCost) > 0.005m)
        {
            return SaleCreatePaymentResult.Fail("Walk-in customer payment split must equal the total amount.");
        }

        // A positive balance is spent first as an advance and the entered payment covers only the
        // rest; e.g. balance 30, total 100, payment 90 gives advance 30, applied 70, paid 100,
        // status Paid.
        var advanceGeneratedByPayment = customerId == 1 ? 0m : Math.Max(customerBalance, 0m);
        var advanceUsageAmount = Math.Min(advanceGeneratedByPayment, totalCost);
        var amountDueAfterAdvance = totalCost - advanceUsageAmount;
        var currentPaymentApplied = Math.Min(enteredPayment, amountDueAfterAdvance);
        var finalPaid = advanceUsageAmount + currentPaymentApplied;
        var finalBalance = Math.Max(totalCost - finalPaid, 0m);
        var paymentStatus = finalBalance == 0
            ? "Paid"
            : finalPaid > 0 ? "Partial" : "Unpaid";

        // Customer 1 is recorded as fully paid, which the earlier check allows.
        if (customerId == 1)
        {
            finalPaid = totalCost;
            finalBalance = 0;
            paymentStatus = "Paid";
        }

        return SaleCreatePaymentResult.Ok(advanceUsageAmount, currentPaymentApplied, finalPaid, finalBalance, paymentStatus);
    }

    public static List<SalePaymentSplitModel> ApplyPaymentLimit(
        IEnumerable<SalePaymentSplitModel> payments,
        decimal maximumAmount)
    {
        var adjusted = new List<SalePaymentSplitModel>();
        var remaining = Math.Max(maximumAmount, 0m);

        // Splits are taken in order and cut to what remains of the cap, so cap 50 with splits 30
        // and 40 gives 30 and 20; non-positive amounts are skipped.
        foreach (var payment in payments)
        {
            if (remaining <= 0)
            {
                break;
            }

            var amount = Math.Min(Math.Max(payment.Amount, 0m), remaining);
            if (amount <= 0)
            {
                continue;
            }

            adjusted.Add(new SalePaymentSplitModel
            {
                PaymentMethodId = payment.PaymentMethodId,
                PaymentMethodName = payment.PaymentMethodName,
                Amount = amount,
                BankAccountId = payment.BankAccountId
            });

            remaining -= amount;
        }

        return adjusted;
    }
}

/// <summary>
/// On failure only Success and Message are set, leaving all amounts zero.
/// </summary>
public sealed class SaleCreatePaymentResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public decimal AdvanceApplied { get; init; }

    public decimal CurrentPaymentApplied { get; init; }

    public decimal FinalPaid { get; init; }

    public decimal FinalBalance { get; init; }

    public string PaymentStatus { get; init; } = string.Empty;

    public static SaleCreatePaymentResult Ok(
        decimal advanceApplied,
        decimal currentPaymentApplied,
        decimal finalPaid,
        decimal finalBalance,
        string paymentStatus)
    {
        return new SaleCreatePaymentResult
        {
            Success = true,
            AdvanceApplied = advanceApplied,
            CurrentPaymentApplied = currentPaymentApplied,
            FinalPaid = finalPaid,
            FinalBalance = finalBalance,
            PaymentStatus = paymentStatus
        };
    }

    public static SaleCreatePaymentResult Fail(string message)
    {
        return new SaleCreatePaymentResult { Success = false, Message = message };
    }
}
