/*
 * Gathers a delivery note, its customer contact fields and its print lines for a printed copy.
 * ShowDiscount and ShowTax are recomputed on each read and are true when any line has a positive
 * value. DetailSubtotal sums only line subtotals, without the note's charges.
 */
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Models.DeliveryNote;

public sealed class DeliveryNotePrintViewModel
{
    public LocalDefaultSetting? DefaultSetting { get; set; }
    public LocalDeliveryNote DeliveryNote { get; set; } = new();
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string CustomerEmail { get; set; } = string.Empty;
    public List<DeliveryNotePrintLineItem> Details { get; set; } = new();

    public bool ShowDiscount => Details.Any(x => x.Discount > 0);
    public bool ShowTax => Details.Any(x => x.Tax > 0);
    public decimal DetailSubtotal => Details.Sum(x => x.Subtotal);
}
