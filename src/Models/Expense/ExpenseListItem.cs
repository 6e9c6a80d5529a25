/*
 * Flat row for listing expenses. It holds display values such as a single payment method label and
 * the adder's name, plus whether the expense still awaits creation on the server.
 */
namespace Mirelin.Maui.Models.Expense;

public sealed class ExpenseListItem
{    
    public string LocalId { get; set; } = string.Empty;
    public int? ServerId { get; set; }
    public decimal Amount { get; set; }
    public DateTime ExpenseDate { get; set; }
    public string ExpenseTitle { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public string AddedByName { get; set; } = string.Empty;
    public bool IsPendingCreate { get; set; }
}
