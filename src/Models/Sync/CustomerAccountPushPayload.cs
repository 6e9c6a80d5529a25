/*
 * A customer account entry to push: amount, payment type and optional bank, an optional target
 * server id, a revert-to-advance flag, and a list of split payments.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CustomerAccountPushPayload
{
    public int LocalKey { get; set; }
    public int CustomerId { get; set; }
    public int? TargetServerId { get; set; }
    public bool RevertToAdvance { get; set; }
    public decimal Amount { get; set; }
    public string? PaymentType { get; set; }
    public int? BankId { get; set; }
    public string? Remarks { get; set; }
    public List<CustomerAccountPushSplit> Splits { get; set; } = new();
}
