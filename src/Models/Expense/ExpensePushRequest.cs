namespace Mirelin.Maui.Models.Expense;

/// <summary>
/// Body of a queued expense create or update; CreateParam is the queued snapshot itself.
/// </summary>
public sealed class ExpensePushRequest
{
    public string LocalId { get; set; } = string.Empty;
    public ExpensePendingPayload? CreateParam { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
}

/// <summary>
/// Body of a queued expense delete; BaseVersion is the server version the delete was based on.
/// </summary>
public sealed class ExpenseDeleteRequest
{
    public string LocalId { get; set; } = string.Empty;
    public long BaseVersion { get; set; }
    public string ModuleCode { get; set; } = string.Empty;
}
