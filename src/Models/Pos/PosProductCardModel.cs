namespace Mirelin.Maui.Models.Pos;

/// <summary>
/// Product tile at the point of sale, read straight from SQL: ProductId is the server id and Stock
/// the store's server quantity plus pending local changes.
/// </summary>
public sealed class PosProductCardModel
{
    public int ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public decimal Cost { get; set; }
    public decimal Price { get; set; }
    public decimal Stock { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public bool PriceLocked { get; set; }
    public decimal BonusPercent { get; set; }
}
