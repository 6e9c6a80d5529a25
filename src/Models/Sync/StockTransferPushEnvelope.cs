/*
 * Wraps a pending stock-transfer payload with an operation id and type for pushing. The ack
 * carries success, the assigned server id and change ticks.
 */
using Mirelin.Maui.Models.StockTransfer;

namespace Mirelin.Maui.Models.Sync;

public sealed class StockTransferPushEnvelope
{
    /// <summary>
    /// Both strings default to empty, and the payload to a new instance, so none is null after
    /// construction.
    /// </summary>
    public string OperationId { get; set; } = "";
    public string OperationType { get; set; } = "";
    public StockTransferPendingPayload Payload { get; set; } = new();
}

public sealed class StockTransferPushAck
{
    public bool Success { get; set; }
    public int ServerId { get; set; }
    public long ChangedTicks { get; set; }
}
