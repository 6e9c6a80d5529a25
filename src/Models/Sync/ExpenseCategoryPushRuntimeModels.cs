namespace Mirelin.Maui.Models.Sync;

/// <summary>
/// BaseServerVersion is the server version this edit started from.
/// </summary>
public sealed class ExpenseCategoryPushPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCountable { get; set; }
    public bool IsCountableInAccountSummeryReport { get; set; }
}

public sealed class ExpenseCategoryPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public ExpenseCategoryPushPayload? Payload { get; set; }
}

/// <summary>
/// Same fields as ExpenseCategoryPushPayload, kept as a separate type for the pending queue.
/// LocalKey is the category's ServerId, negative while it exists only on the device.
/// </summary>
public sealed class ExpenseCategoryPendingPayload
{
    public int LocalKey { get; set; }
    public int? ServerId { get; set; }
    public long BaseServerVersion { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCountable { get; set; }
    public bool IsCountableInAccountSummeryReport { get; set; }
}
