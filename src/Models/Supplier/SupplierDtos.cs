/*
 * Defines the data shapes for suppliers and supplier account entries. An account summary and
 * transaction rows serve display. Payment split, form result and pending payload types serve
 * account payments and debits. An edit model carries validation attributes, and list item, save
 * result and delete result types serve supplier upkeep. Each result type builds its instances
 * through static Ok and Fail factories.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Supplier
{
    public sealed class SupplierAccountSummary
    {
        public int SupplierId { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string SupplierPhone { get; set; } = string.Empty;
        public string? SupplierEmail { get; set; }
        public decimal Balance { get; set; }
        public int OpenCount { get; set; }
        public decimal OpenTotal { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal TotalDebits { get; set; }
        public bool HasPendingOperations { get; set; }
    }

    public sealed class SupplierTransactionRow
    {
        /// <summary>
        /// LocalId here is an int, while the sale and transfer models use a string LocalId.
        /// </summary>
        public int LocalId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionType { get; set; } = string.Empty; // Payment/Debit
        public string PaymentType { get; set; } = string.Empty;
        public string? BankName { get; set; }
        public decimal Amount { get; set; }
        public string? ReferenceNo { get; set; }
        public string? AddedByName { get; set; }
        public string? Remarks { get; set; }
        public bool IsPendingSync { get; set; }
        public bool IsPendingDelete { get; set; }
    }

    /// <summary>
    /// A split is identified only by PaymentMethodName, with no payment method id, unlike
    /// SalePaymentSplitModel.
    /// </summary>
    public sealed class SupplierAccountPaymentSplitModel
    {
        public string PaymentMethodName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int? BankAccountId { get; set; }
        public string? BankReferenceNo { get; set; }
        public string? Note { get; set; }
    }

    public sealed class SupplierAccountFormResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public decimal? NewBalance { get; set; }

        /// <summary>
        /// newBalance is optional, so Ok() reports success with a null NewBalance. Fail leaves
        /// NewBalance null.
        /// </summary>
        public static SupplierAccountFormResult Ok(decimal? newBalance = null) 
            => new() { Success = true, NewBalance = newBalance };
        
        public static SupplierAccountFormResult Fail(string message) 
            => new() { Success = false, ErrorMessage = message };
    }

    /// <summary>Single pending supplier account operation (payment or debit) for queue UI / delete / edit.</summary>
    public sealed class SupplierAccountPendingPayload
    {
        /// <summary>
        /// Unlike the other result types here, this one uses settable properties instead of
        /// init-only ones.
        /// </summary>
        public int LocalKey { get; set; }
        public string SupplierName { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public int SupplierId { get; set; }
        public int? TargetServerId { get; set; }
        public bool RevertToAdvance { get; set; }
        public decimal Amount { get; set; }
        public string PaymentType { get; set; } = string.Empty;
        public int? BankId { get; set; }
        public string? Remarks { get; set; }
        public List<SupplierAccountPendingSplitPayload> Splits { get; set; } = new();
    }

    /// <summary>
    /// Holds the same data as SupplierAccountPaymentSplitModel, but the reference field is named
    /// TransactionRefNo here instead of BankReferenceNo.
    /// </summary>
    public sealed class SupplierAccountPendingSplitPayload
    {
        public string PaymentMethodName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int? BankAccountId { get; set; }
        public string? TransactionRefNo { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Required rejects null, empty and whitespace-only strings by default. A new model, whose
    /// strings start empty, therefore fails on Name, PhoneNumber, Address, BankName, AccountNo and
    /// AccountName until they are filled. Country and City carry no attributes.
    /// </summary>
    public sealed class SupplierEditModel
    {
        public int ServerId { get; set; }
        
        [Required(ErrorMessage = "Supplier Name is required.")]
        public string Name { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "Phone Number is required.")]
        [Phone(ErrorMessage = "Invalid Phone Number.")]
        public string PhoneNumber { get; set; } = string.Empty;
        
        /// <summary>
        /// EmailAddress accepts null, so Email may be left out, but a value that is present must
        /// pass the format check.
        /// </summary>
        [EmailAddress(ErrorMessage = "Invalid Email Address.")]
        public string? Email { get; set; }
        
        [Required(ErrorMessage = "Address is required.")]
        public string Address { get; set; } = string.Empty;
        
        public string? Country { get; set; }
        public string? City { get; set; }
        
        [Required(ErrorMessage = "Bank Name is required.")]
        public string BankName { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "Account Number is required.")]
        public string AccountNo { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "Account Name is required.")]
        public string AccountName { get; set; } = string.Empty;
    }

    public sealed class SupplierListItem
    {
        /// <summary>
        /// A negative value makes IsPendingCreate true. For example, -3 gives true, while 0 and 15
        /// give false.
        /// </summary>
        public int ServerId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public string? Email { get; set; }
        public decimal Balance { get; set; }
        public string? AddedByName { get; set; }
        public DateTime AddedDateTime { get; set; }
        
        /// <summary>True when row exists only in the local DB (ServerId is negative sync placeholder).</summary>
        public bool IsPendingCreate => ServerId < 0;
    }

    public sealed class SupplierSaveResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public int ServerId { get; init; }

        /// <summary>
        /// Fail leaves ServerId at 0, so ServerId means something only when Success is true.
        /// </summary>
        public static SupplierSaveResult Ok(int serverId) => new() { Success = true, ServerId = serverId };
        public static SupplierSaveResult Fail(string message) => new() { Success = false, Message = message };
    }

    public sealed class SupplierDeleteResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Ok leaves Message empty, and Fail sets only Message and a false Success.
        /// </summary>
        public static SupplierDeleteResult Ok() => new() { Success = true };
        public static SupplierDeleteResult Fail(string message) => new() { Success = false, Message = message };
    }
}
