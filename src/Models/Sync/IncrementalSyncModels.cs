/*
 * Plain data shapes for incremental sync between the app and a server: paged download responses,
 * upload payloads with their replies, per-entity items, and snapshot groups of detail lines.
 * Download pages derive from IncrementalSyncPage, which carries the continuation values a caller
 * reads from one page to request the next. Each upload pairs a payload type with a response type
 * whose Success, Duplicate, ServerId and ChangedTicks report the outcome of one push. Only
 * SyncErrorResponse fixes its JSON names; the other types take their names from the serializer
 * options in use.
 */
using System.Text.Json.Serialization;

namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// Base for paged download responses. It holds no items itself, so each derived page adds its own
/// lists next to these flags and continuation values.
/// </summary>
public abstract class IncrementalSyncPage
{
    public bool SnapshotComplete { get; set; }
    public bool IsDelta { get; set; }
    public bool HasMore { get; set; }
    /// <summary>
    /// NextAfterId, SyncUntil and NextCursor are plain longs, so a value missing from the JSON
    /// reads as 0 rather than null, and a caller cannot tell an absent value from an explicit 0.
    /// </summary>
    public long NextAfterId { get; set; }
    public long SyncUntil { get; set; }
    public long NextCursor { get; set; }
    /// <summary>
    /// Starts as "records", and a deserializer that finds no NextPhase in the JSON leaves that
    /// value in place. The phase is therefore null only if the JSON sends null explicitly.
    /// </summary>
    public string NextPhase { get; set; } = "records";
}

/// <summary>
/// Extends the store push shape with creation and update times and the adding user's id and name,
/// so a pending record carries its audit data along with the push fields.
/// </summary>
public sealed class StorePendingPayload : StorePushPayload
{
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
}

/// <summary>
/// Reply to one store push. ServerId is nullable, so a reply can omit it, while ChangedTicks is a
/// long that reads as 0 when absent.
/// </summary>
public sealed class StorePushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Applies the same audit extension as StorePendingPayload to the warehouse push shape.
/// </summary>
public sealed class WarehousePendingPayload : WarehousePushPayload
{
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
}

/// <summary>
/// Has the same four members as StorePushResponse but is a separate sealed type, so code written
/// for one of them cannot be given the other.
/// </summary>
public sealed class WarehousePushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Upload shape for one product. Unlike ProductSyncItem it carries LocalId, BaseServerVersion,
/// StockLocation and StockBaseQuantity, and it has no audit fields or ChangedTicks.
/// </summary>
public sealed class ProductPushPayload
{
    /// <summary>
    /// Defaults to empty, so a payload built without setting LocalId serializes "" rather than
    /// null.
    /// </summary>
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public string? SubCategory { get; set; }
    public int BrandId { get; set; }
    public int UnitId { get; set; }
    public string? BarcodeSymbology { get; set; }
    public string? Description { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal ProductCost { get; set; }
    public string? TaxType { get; set; }
    public string? DiscountType { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal TaxValue { get; set; }
    public decimal QuantityAlert { get; set; }
    public string? StockLocation { get; set; }
    /// <summary>
    /// StockQuantity and StockBaseQuantity are nullable here, so a push can leave stock unset. In
    /// ProductSyncItem, StockQuantity is a plain decimal and reads as 0 when absent.
    /// </summary>
    public decimal? StockQuantity { get; set; }
    public decimal? StockBaseQuantity { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// Product push reply. Besides the common fields it carries ImageUrl, so the reply can return an
/// image address for the pushed product.
/// </summary>
public sealed class ProductPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>
/// Error body shape. The JsonPropertyName attributes fix the names "message", "serverId" and
/// "serverVersion" whatever naming policy the serializer uses. All three members are nullable, so
/// any of them may be missing.
/// </summary>
public sealed class SyncErrorResponse
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("serverId")]
    public int? ServerId { get; set; }

    [JsonPropertyName("serverVersion")]
    public long? ServerVersion { get; set; }
}

/// <summary>
/// Product download page. Besides full items it carries bare id lists and its own
/// ProductIdsSnapshotComplete flag, which is separate from the inherited SnapshotComplete.
/// </summary>
public sealed class ProductSyncResponse : IncrementalSyncPage
{
    public List<ProductSyncItem> Products { get; set; } = [];
    public List<int> ProductIds { get; set; } = [];
    /// <summary>
    /// All three lists start empty, so a page whose JSON omits one of them still yields an empty
    /// list rather than null.
    /// </summary>
    public List<int> DeletedProductIds { get; set; } = [];
    public bool ProductIdsSnapshotComplete { get; set; }
}

public sealed class ProductSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public string? SubCategory { get; set; }
    public int BrandId { get; set; }
    public int UnitId { get; set; }
    public string? BarcodeSymbology { get; set; }
    public string? Description { get; set; }
    public decimal ProductPrice { get; set; }
    public decimal ProductCost { get; set; }
    public string? TaxType { get; set; }
    public string? DiscountType { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal TaxValue { get; set; }
    public decimal QuantityAlert { get; set; }
    public decimal StockQuantity { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? ImageUrl { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public DateTime? IssueDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class PurchasePaymentMethodSyncItem
{
    public int Id { get; set; }
    public string PaymentMethodName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsSystemDefault { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Groups a purchase's detail lines under its id. Details starts as an empty list, so a purchase
/// with no lines in the JSON has an empty list, not null.
/// </summary>
public sealed class PurchaseDetailSnapshotItem
{
    public int PurchaseId { get; set; }
    public List<PurchaseSyncDetailItem> Details { get; set; } = [];
}

/// <summary>
/// Quotation header only. Its lines arrive separately, grouped by QuotationId in
/// QuotationDetailSnapshotDto.
/// </summary>
public sealed class QuotationSyncItemDto
{
    public int Id { get; set; }
    public DateTime QuotationDate { get; set; }
    public int CustomerId { get; set; }
    public int StoreId { get; set; }
    public decimal OrderTax { get; set; }
    public decimal Discount { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal TotalCost { get; set; }
    public string QuotationStatus { get; set; } = string.Empty;
    public DateTime? ExpirationDate { get; set; }
    public string? PaymentType { get; set; }
    public int BankAccountId { get; set; }
    public string? Note { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? CreatedbyUserId { get; set; }
    public string? CreatedbyName { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Works the same way as PurchaseDetailSnapshotItem: lines are grouped under one QuotationId, and
/// Details defaults to an empty list.
/// </summary>
public sealed class QuotationDetailSnapshotDto
{
    public int QuotationId { get; set; }
    public List<QuotationDetailSyncDto> Details { get; set; } = [];
}

public sealed class QuotationDetailSyncDto
{
    public int Id { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? SerialNo { get; set; }
    public decimal NetUnitPrice { get; set; }
    /// <summary>
    /// Quantity is an int while the price, discount, tax and subtotal are decimals, so only whole
    /// quantities fit.
    /// </summary>
    public int Quantity { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal Tax { get; set; }
    public decimal Subtotal { get; set; }
}

/// <summary>
/// The pricing fields are nullable, so a category can leave any of them unset. PriceLocked is a
/// plain bool and reads as false when absent.
/// </summary>
public sealed class CategoryReferenceSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal? BonusPercent { get; set; }
    public decimal? ProfitPercent { get; set; }
    public decimal? FixedMargin { get; set; }
    public bool PriceLocked { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class BrandReferenceSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class UnitReferenceSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class ExpenseCategoryReferenceSyncItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCountable { get; set; }
    public bool IsCountableInAccountSummeryReport { get; set; }
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? AddedById { get; set; }
    public string? AddedByName { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// One set of default settings. CurrencySymbol starts as "$", so that symbol stays when the JSON
/// has no CurrencySymbol. The other non-nullable strings start empty.
/// </summary>
public sealed class DefaultSettingSyncItem
{
    public int Id { get; set; }
    public string CurrencyName { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "$";
    public int CurrencyId { get; set; }
    public decimal CurrencyExchangeRate { get; set; }
    public bool IsCurrencyIconRightSide { get; set; }
    public string? LogoPath { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string DefaultEmail { get; set; } = string.Empty;
    public string CompanyPhone { get; set; } = string.Empty;
    public string? CompanyPhone2 { get; set; }
    public string? WebsiteUrl { get; set; }
    public string? Footer { get; set; }
    public string? DevelopedBy { get; set; }
    public string Country { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string? DefaultWarehouse { get; set; }
    public string? City { get; set; }
    public string? Address { get; set; }
    public string? DateFormat { get; set; }
    public bool CustomerBonusEnabled { get; set; }
    public bool VatEnabled { get; set; }
    public decimal VatValue { get; set; }
    public TimeSpan? ClosingTime { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// A subset of CategoryReferenceSyncItem: it has the same CategoryId, PriceLocked and BonusPercent
/// values, without the name, margins or audit data.
/// </summary>
public sealed class SaleReferenceCategoryRuleDto
{
    public int CategoryId { get; set; }
    public bool PriceLocked { get; set; }
    public decimal? BonusPercent { get; set; }
}

/// <summary>
/// Sale return header. SaleId is nullable, so a return can exist without a linked sale id. Its
/// lines arrive grouped by SaleReturnId in SaleReturnDetailSnapshotDto.
/// </summary>
public sealed class SaleReturnSyncItemDto
{
    public int Id { get; set; }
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
    public string Status { get; set; } = string.Empty;
    public string? ReturnReason { get; set; }
    public string? Notes { get; set; }
    public string PaymentStatus { get; set; } = string.Empty;
    public string PaymentType { get; set; } = string.Empty;
    public DateTime AddedDateTime { get; set; }
    public DateTime? UpdatedDateTime { get; set; }
    public string? SalesReturnPersonUserId { get; set; }
    public string? SalesReturnPersonName { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Groups return lines under SaleReturnId. As in the other snapshot groups, Details starts empty.
/// </summary>
public sealed class SaleReturnDetailSnapshotDto
{
    public int SaleReturnId { get; set; }
    public List<SaleReturnDetailSyncDto> Details { get; set; } = [];
}
