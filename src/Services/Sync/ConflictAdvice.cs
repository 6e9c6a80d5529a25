namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Guidance for one queue item the server did not apply, shown in the conflict dialog of the
/// synchronization page.
/// </summary>
public sealed class ConflictAdvice
{
    public string Headline { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public string RecommendedAction { get; init; } = string.Empty;
    public IReadOnlyList<string> Steps { get; init; } = [];
    public bool CanRetry { get; init; }
    /// <summary>
    /// True only for a Sale or POS create, whose local effects can be reversed without the server.
    /// </summary>
    public bool CanDiscard { get; init; }
}
