/*
 * Bundles one expense form's edit model with the store, category, payment method and bank account
 * lists it picks from. Every property starts as an empty instance rather than null.
 */
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Models.Expense;

public sealed class ExpenseFormData
{
    public ExpenseEditModel Model { get; set; } = new();
    public List<LocalStore> Stores { get; set; } = new();
    public List<LocalExpenseCategory> Categories { get; set; } = new();
    public List<LocalPaymentMethod> PaymentMethods { get; set; } = new();
    public List<LocalBankAccount> BankAccounts { get; set; } = new();
}
