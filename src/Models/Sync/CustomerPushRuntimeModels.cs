/*
 * The customer push reply, plus CustomerPendingPayload, a sealed subclass of CustomerPushPayload
 * with no members of its own, so it has the same shape.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class CustomerPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class CustomerPendingPayload : CustomerPushPayload;
