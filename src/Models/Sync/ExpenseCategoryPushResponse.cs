/*
 * The server's reply to an expense category push, with success, duplicate flag, optional server id
 * and change ticks.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class ExpenseCategoryPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}
