/*
 * A cart put on hold, keeping its customer, store and lines along with their display names. HoldId
 * gets a fresh Guid whenever an instance is created.
 */
namespace Mirelin.Maui.Models.Pos;

public sealed class PosHeldInvoiceModel
{
    public Guid HoldId { get; set; } = Guid.NewGuid();
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int StoreId { get; set; }
    public string StoreName { get; set; } = string.Empty;
    public List<PosCartLineModel> Lines { get; set; } = new();
}
