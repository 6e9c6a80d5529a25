/*
 * Holds the pending record of a sale return: header amounts and refund figures, a link to the sale
 * by local id and optional server id, payment splits and line details.
 */
using System;
using System.Collections.Generic;

namespace Mirelin.Maui.Models.SaleReturn;

public sealed class SaleReturnPendingPayload
{
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string SaleLocalId { get; set; } = string.Empty;
    public int? SaleId { get; set; }
    public DateTime ReturnDate { get; set; }
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public decimal ReturnTax { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalRefund { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal RefundBalance { get; set; }
    /// <summary>
    /// These defaults ("Completed", "Refunded", "Cash") apply whenever the code that builds the
    /// payload leaves the fields unset.
    /// </summary>
    public string Status { get; set; } = "Completed";
    public string PaymentStatus { get; set; } = "Refunded";
    public string PaymentType { get; set; } = "Cash";
    public string? ReturnReason { get; set; }
    public string? Notes { get; set; }
    public List<ReturnPaymentSplit> PaymentSplits { get; set; } = new();
    public List<SaleReturnPendingDetailPayload> Details { get; set; } = new();
}
