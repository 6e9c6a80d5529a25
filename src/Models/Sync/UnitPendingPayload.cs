/*
 * Queued unit record: local key, nullable server id, name and base server version, the same four
 * fields as UnitPushPayload.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class UnitPendingPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public long BaseServerVersion { get; set; }
}
