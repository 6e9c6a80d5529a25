using SQLite;

namespace Mirelin.Maui.Data.Entities;

/// <summary>
/// Sale line linked to its sale by the parent's LocalId; lines pulled from the server are keyed
/// "server-{id}".
/// </summary>
[Table("SaleDetails")]
public sealed class LocalSaleDetail
{
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public string SaleLocalId { get; set; } = string.Empty;

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public int ProductId { get; set; }

    public string? SerialNo { get; set; }

    public decimal? PurchasePrice { get; set; }

    public decimal NetUnitPrice { get; set; }

    public decimal Quantity { get; set; }

    public decimal Discount { get; set; }

    public decimal Tax { get; set; }

    public decimal Subtotal { get; set; }

    public decimal? BonusUnitPrice { get; set; }

    public decimal? BonusSubtotal { get; set; }
}
