namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// The customer's figures as the server holds them at pull time.
/// </summary>
public sealed class CustomerAccountPullCustomer
{
    public decimal BonusBalance { get; set; }
}
