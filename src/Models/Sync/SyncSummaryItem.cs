/*
 * Immutable label/value pair; as a record, two items with equal Label and Value compare equal.
 */
namespace Mirelin.Maui.Models.Sync;

public sealed record SyncSummaryItem(string Label, string Value);
