/*
 * Brand sync shapes: an outgoing push payload, the server's push reply, and a pending record with
 * exactly the same four fields as the payload.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class BrandPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string BrandName { get; set; } = string.Empty;
}

public sealed class BrandPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

public sealed class BrandPendingPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string BrandName { get; set; } = string.Empty;
}
