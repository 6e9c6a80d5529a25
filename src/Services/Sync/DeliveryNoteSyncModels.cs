/*
 * JSON shapes exchanged with the Delivery Note sync endpoint: the request sent, the
 * acknowledgement read back, and the error body.
 */
using Mirelin.Maui.Models.DeliveryNote;

namespace Mirelin.Maui.Services.Sync;

public sealed class DeliveryNotePushHttpRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    /// <summary>
    /// Null for deletes, which carry the server id in the URL instead.
    /// </summary>
    public DeliveryNotePendingPayload? Payload { get; set; }
}

public sealed class DeliveryNotePushHttpResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
    public decimal? TotalAmount { get; set; }
    public string? DeliveryStatus { get; set; }
}

public sealed class DeliveryNotePushErrorResponse
{
    public string? Message { get; set; }
}
