namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// The supplier block of an account pull; no field of it is read on this device.
/// </summary>
public sealed class SupplierAccountPullSupplier
{
}
