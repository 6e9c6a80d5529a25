/*
 * Category sync shapes: a push payload, the server's reply, and a pending record whose fields
 * match the payload one for one.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CategoryPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Both percents are nullable, so null is kept distinct from an explicit zero.
    /// </summary>
    public decimal? BonusPercent { get; set; }
    public decimal? ProfitPercent { get; set; }
    public bool PriceLocked { get; set; }
}

public sealed class CategoryPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class CategoryPendingPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal? BonusPercent { get; set; }
    public decimal? ProfitPercent { get; set; }
    public bool PriceLocked { get; set; }
}
