/*
 * Adds no members to SupplierPushPayload, and sealed prevents further derivation.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed class SupplierPendingPayload : SupplierPushPayload
{
}
