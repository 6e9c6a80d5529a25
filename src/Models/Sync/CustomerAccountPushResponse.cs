/*
 * Reply to a customer account push. Unlike the other push replies ServerId is a non-null int, the
 * LocalKey is sent back, and both balances may be absent.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CustomerAccountPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int ServerId { get; set; }
    public long ChangedTicks { get; set; }
    public int LocalKey { get; set; }
    public DateTime? TransactionDate { get; set; }
    public decimal? BonusBalance { get; set; }
    public decimal? Balance { get; set; }
}
