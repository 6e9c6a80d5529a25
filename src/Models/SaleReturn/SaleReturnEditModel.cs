/*
 * Holds the editor state of one sale return. It links to the original sale by SaleLocalId and
 * SaleId and keeps customer and store ids beside their display names. It stores the original
 * sale's subtotal, discount and tax next to the return's own tax, discount, refund and balance. It
 * also holds refund split rows, return lines, and the fields that record the state the editor
 * started from.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.SaleReturn
{
    public sealed class SaleReturnEditModel
    {
        public string LocalId { get; set; } = string.Empty;
        public int? ServerId { get; set; }
        
        public string SaleLocalId { get; set; } = string.Empty;
        public int? SaleId { get; set; }
        /// <summary>
        /// Set from the local clock when each instance is constructed, with the time part removed.
        /// For example, a model created at 15:42 gets midnight of that same day.
        /// </summary>
        public DateTime ReturnDate { get; set; } = DateTime.Now.Date;
        
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        
        public int StoreId { get; set; }
        public string StoreName { get; set; } = string.Empty;
        
        /// <summary>
        /// These three Original* amounts come from the sale being returned and are kept separate
        /// from ReturnTax and TotalDiscount.
        /// </summary>
        public decimal OriginalSaleSubtotalSum { get; set; }
        public decimal OriginalOrderDiscount { get; set; }
        public decimal OriginalOrderTax { get; set; }
        public decimal ReturnTax { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal ShippingCost { get; set; }
        
        public decimal TotalRefund { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal RefundBalance { get; set; }
        
        public string? ReturnReason { get; set; }
        public string? Notes { get; set; }
        
        /// <summary>
        /// A new return defaults to Completed, Refunded and Cash.
        /// </summary>
        public string Status { get; set; } = "Completed";
        public string PaymentStatus { get; set; } = "Refunded";
        public string PaymentType { get; set; } = "Cash";
        
        /// <summary>Populated when the return is refunded via split payment. Re-populated on edit.</summary>
        public List<ReturnPaymentSplit> PaymentSplits { get; set; } = new();
        
        public List<SaleReturnEditLineModel> Details { get; set; } = new();

        // Sync fields for editing
        public string OriginalStatus { get; set; } = string.Empty;
        /// <summary>
        /// Both Original* strings default to empty, not to the "Completed" and "Refunded" defaults
        /// above.
        /// </summary>
        public string OriginalPaymentStatus { get; set; } = string.Empty;
        /// <summary>Ticks of local SaleReturn.ChangedDate when the editor opened a pending row; 0 when none or not pending.</summary>
        public long ExpectedChangedTicks { get; set; }
    }
}
