/*
 * Stores a quotation header in "Quotations" under a client-generated Guid key, with indexes on
 * ServerId, customer, store, bank account and the soft-delete flag.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("Quotations")]
public sealed class LocalQuotation
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    public DateTime QuotationDate { get; set; }

    [Indexed]
    public int CustomerId { get; set; }

    [Indexed]
    public int StoreId { get; set; }

    public decimal OrderTax { get; set; }

    public decimal Discount { get; set; }

    public decimal ShippingCost { get; set; }

    public decimal TotalCost { get; set; }

    public string QuotationStatus { get; set; } = "Sent";

    /// <summary>
    /// Nullable, so a quotation may have no expiration date.
    /// </summary>
    public DateTime? ExpirationDate { get; set; }

    public string? PaymentType { get; set; }

    /// <summary>
    /// BankAccountId is a non-nullable int, so a quotation with no bank account holds 0 rather than
    /// null.
    /// </summary>
    [Indexed]
    public int BankAccountId { get; set; }

    public string? Note { get; set; }

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? CreatedbyUserId { get; set; }

    public string? CreatedbyName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
