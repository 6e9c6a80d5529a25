/*
 * Wire shapes for a supplier account: a pull response with the supplier, bills, transactions and
 * server-computed totals, and the push request and reply for a payment. The push payload can carry
 * either a list of splits or single Amount, PaymentType and BankId values. Nothing here chooses
 * between them.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class SupplierAccountPullTransaction
{
    public int ServerId { get; set; }
    public string TransactionType { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; }
    public string PaymentType { get; set; } = string.Empty;
    public int? BankId { get; set; }
    public string? BankName { get; set; }
    public decimal Amount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? AddedByName { get; set; }
    public string? Remarks { get; set; }
}

public sealed class SupplierAccountPullResponse
{
    public DateTime PulledAtUtc { get; set; }
    public SupplierAccountPullSupplier Supplier { get; set; } = new();
    /// <summary>
    /// Collection expressions give empty lists, never null, after construction.
    /// </summary>
    public List<SupplierAccountPullBill> Bills { get; set; } = [];
    public List<SupplierAccountPullTransaction> Transactions { get; set; } = [];
    /// <summary>
    /// Delivered by the server as values; nothing here derives them from Bills or Transactions.
    /// </summary>
    public decimal Balance { get; set; }
    public int OpenCount { get; set; }
    public decimal OpenTotal { get; set; }
}

/// <summary>
/// Same five fields as the purchase payment split payloads.
/// </summary>
public sealed class SupplierAccountPushSplit
{
    public string PaymentMethodName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int? BankAccountId { get; set; }
    public string? TransactionRefNo { get; set; }
    public string? Note { get; set; }
}

public sealed class SupplierAccountPushPayload
{
    /// <summary>
    /// Matched by the LocalKey field returned in SupplierAccountPushResponse.
    /// </summary>
    public int LocalKey { get; set; }
    public int SupplierId { get; set; }

    /// <summary>
    /// Nullable, so a payload can name no existing server record.
    /// </summary>
    public int? TargetServerId { get; set; }

    /// <summary>
    /// Defaults to false unless set.
    /// </summary>
    public bool RevertToAdvance { get; set; }

    public List<SupplierAccountPushSplit> Splits { get; set; } = [];

    /// <summary>
    /// These single-payment fields sit beside Splits; both can be filled at once.
    /// </summary>
    public decimal Amount { get; set; }
    public string? PaymentType { get; set; }
    public int? BankId { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// Success and Duplicate are separate flags. TransactionDate and Balance are nullable, so a reply
/// may omit them.
/// </summary>
public sealed class SupplierAccountPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int ServerId { get; set; }
    public long ChangedTicks { get; set; }
    public int LocalKey { get; set; }
    public DateTime? TransactionDate { get; set; }
    public decimal? Balance { get; set; }
}
