/*
 * Plain data shapes for a customer's account screen: a summary of balance, bonus and open credit,
 * the rows of the transaction sheet, the splits typed on the payment form, the result a save
 * returns, and a snapshot of a transaction held offline. Form splits and pending splits carry the
 * same fields, except that the reference number is BankReferenceNo on one and TransactionRefNo on
 * the other, so copying between them has to map that name by hand.
 */
namespace Mirelin.Maui.Models.Customer;

/// <summary>
/// Account summary for a customer.
/// </summary>
public sealed class CustomerAccountSummary
{
    public int CustomerId { get; set; }
    public string? CustomerEmail { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;

    public decimal Balance { get; set; }

    public decimal Bonus { get; set; }

    // Credit summary
    public int OpenCount { get; set; }
    public decimal OpenTotal { get; set; }

    // Balance transaction summary
    public decimal TotalPaid { get; set; }
    public decimal TotalDebits { get; set; }

    public bool HasPendingOperations { get; set; }
}

/// <summary>One row in the Account Summary sheet.</summary>
public sealed class CustomerTransactionRow
{
    public int LocalId { get; set; }
    public DateTime TransactionDate { get; set; }
    public string TransactionType { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? AddedByName { get; set; }
    public string? Remarks { get; set; }
    /// <summary>
    /// IsPendingSync and IsPendingDelete are separate flags, so a row can carry either, both or
    /// neither.
    /// </summary>
    public bool IsPendingSync { get; set; }
    public bool IsPendingDelete { get; set; }
}

/// <summary>Payment split entered on the account payment form.</summary>
public sealed class CustomerAccountPaymentSplitModel
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? BankReferenceNo { get; set; }
    public string? Note { get; set; }
}

/// <summary>Result from save/update operations for account transactions.</summary>
public sealed class CustomerAccountFormResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public decimal? NewBalance { get; set; }

    /// <summary>
    /// Ok leaves ErrorMessage null, and NewBalance stays null unless a balance is passed; Fail
    /// leaves NewBalance null, so callers should check Success before reading either.
    /// </summary>
    public static CustomerAccountFormResult Ok(decimal? newBalance = null) =>
        new() { Success = true, NewBalance = newBalance };

    public static CustomerAccountFormResult Fail(string message) =>
        new() { Success = false, ErrorMessage = message };
}

/// <summary>Pending payload snapshot of an offline account transaction.</summary>
public sealed class CustomerAccountPendingPayload
{
    public int LocalKey { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// Splits starts as an empty list, and the payload also has a single Amount, PaymentType and
    /// BankId, so it can hold both a split list and one flat payment.
    /// </summary>
    public List<CustomerAccountPendingSplitPayload> Splits { get; set; } = new();
    public string DisplayLabel { get; set; } = string.Empty;
    public int? TargetServerId { get; set; }
    public bool RevertToAdvance { get; set; }
    public decimal Amount { get; set; }
    public string? PaymentType { get; set; }
    public int? BankId { get; set; }
    public string? Remarks { get; set; }
}

public sealed class CustomerAccountPendingSplitPayload
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }
}
