/*
 * Defines the data shapes for the sale form. SaleFormData bundles the lookup lists the form
 * offers. SaleEditModel holds the editable sale with its lines and split payments.
 * SalePendingPayload carries every SaleEditModel field plus BaseServerVersion, and its split rows
 * repeat the same six fields as SalePaymentSplitModel. SaleSaveResult reports the outcome through
 * its Ok and Fail factories, and SalePrintViewModel groups a sale detail with a default setting
 * and the customer's current balance.
 */
using Mirelin.Maui.Data.Entities;
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Sale
{
    /// <summary>
    /// All five lists start as empty lists rather than null, so a form can enumerate them before
    /// any data is loaded.
    /// </summary>
    public sealed class SaleFormData
    {
        public List<SaleFormCustomerItem> Customers { get; set; } = new();
        public List<SaleFormStoreItem> Stores { get; set; } = new();
        public List<SaleFormProductItem> Products { get; set; } = new();
        public List<SaleFormPaymentMethodItem> PaymentMethods { get; set; } = new();
        public List<SaleFormBankAccountItem> BankAccounts { get; set; } = new();
    }

    public sealed class SaleFormStoreItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>System payment method row (server PaymentMethod; synced, not in the local DB).</summary>
    public sealed class SaleFormPaymentMethodItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>True for built-in Cash/Card/Online (synthetic negative ids on device).</summary>
        public bool IsSystemDefault { get; set; }
    }

    /// <summary>
    /// LocalId and ServerId are both nullable, so a new model has neither identifier until one is
    /// assigned.
    /// </summary>
    public sealed class SaleEditModel
    {
        public string? LocalId { get; set; }
        public int? ServerId { get; set; }
        public DateTime SaleDate { get; set; }
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public decimal OrderTax { get; set; }
        public decimal Discount { get; set; }
        public decimal ShippingCost { get; set; }
        public decimal TotalCost { get; set; }
        /// <summary>
        /// EnteredPaidAmount and PaidAmount are separate fields, and so are RequestedPaymentStatus
        /// and PaymentStatus, so the model can hold both values of each pair at once.
        /// </summary>
        public decimal EnteredPaidAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal Balance { get; set; }
        /// <summary>
        /// A new model starts as Pending, Unpaid, Unpaid and Cash for these four strings, unless
        /// the caller sets them.
        /// </summary>
        public string Status { get; set; } = "Pending";
        public string RequestedPaymentStatus { get; set; } = "Unpaid";
        public string PaymentStatus { get; set; } = "Unpaid";
        public string PaymentType { get; set; } = "Cash";
        public string? Note { get; set; }
        public bool IsReturn { get; set; }
        public string? RefpersonName { get; set; }
        public List<SaleEditLineModel> Details { get; set; } = new();
        public List<SalePaymentSplitModel> PaymentSplits { get; set; } = new();
    }

    /// <summary>Split tender row (matches server SalePaySplitDto).</summary>
    public sealed class SalePaymentSplitModel
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int? BankAccountId { get; set; }
        public string? BankReferenceNo { get; set; }
        public string? Note { get; set; }
    }
    /// <summary>
    /// Unlike SaleEditModel, this type has a non-null LocalId and a BaseServerVersion, and its
    /// status and payment strings default to empty. A payload built without assigning them
    /// therefore carries empty strings, not "Pending", "Unpaid" or "Cash".
    /// </summary>
    public sealed class SalePendingPayload
    {
        public string LocalId { get; set; } = string.Empty;
        public int? ServerId { get; set; }
        public long BaseServerVersion { get; set; }
        public DateTime SaleDate { get; set; }
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public decimal OrderTax { get; set; }
        public decimal Discount { get; set; }
        public decimal ShippingCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal EnteredPaidAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal Balance { get; set; }
        public string RequestedPaymentStatus { get; set; } = string.Empty;
        public string PaymentStatus { get; set; } = string.Empty;
        public string PaymentType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string? Note { get; set; }
        public bool IsReturn { get; set; }
        public string? RefpersonName { get; set; }
        public List<SalePendingDetailPayload> Details { get; set; } = new();
        public List<SalePendingPaymentSplitPayload> PaymentSplits { get; set; } = new();
    }

    /// <summary>
    /// Has the same fields, names and types as SalePaymentSplitModel, so each split can be copied
    /// field by field.
    /// </summary>
    public sealed class SalePendingPaymentSplitPayload
    {
        public int PaymentMethodId { get; set; }
        public string PaymentMethodName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public int? BankAccountId { get; set; }
        public string? BankReferenceNo { get; set; }
        public string? Note { get; set; }
    }

    public sealed class SaleSaveResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        /// <summary>Local Sale.LocalId when <see cref="Success"/> is true (same as Store Transfer edit/save).</summary>
        public string? LocalId { get; init; }
        public string OperationType { get; init; } = string.Empty; // Create, Update, Delete

        /// <summary>
        /// Ok sets Success and LocalId and leaves Message empty. Fail sets only Message, so LocalId
        /// stays null and OperationType stays empty.
        /// </summary>
        public static SaleSaveResult Ok(string localId, string operationType) => new() { Success = true, LocalId = localId, OperationType = operationType };
        public static SaleSaveResult Fail(string message) => new() { Success = false, Message = message };
    }

    public sealed class SalePrintViewModel
    {
        /// <summary>
        /// Sale starts as a new instance, so it is not null by default, while DefaultSetting may be
        /// null.
        /// </summary>
        public SaleDetailItem Sale { get; set; } = new SaleDetailItem();
        public LocalDefaultSetting? DefaultSetting { get; set; }
        public decimal CurrentCustomerBalance { get; set; }
    }
}
