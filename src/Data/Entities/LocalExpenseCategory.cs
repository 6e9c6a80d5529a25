/*
 * Stores an expense category in "ExpenseCategories" keyed by server id, with an indexed
 * soft-delete flag.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("ExpenseCategories")]
public sealed class LocalExpenseCategory
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string CategoryName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Both countable flags default to true, so a category built without setting them is treated as
    /// countable in both places.
    /// </summary>
    public bool IsCountable { get; set; } = true;

    public bool IsCountableInAccountSummeryReport { get; set; } = true;

    public DateTime AddedDateTime { get; set; }

    public DateTime? UpdatedDateTime { get; set; }

    public string? AddedById { get; set; }

    public string? AddedByName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
