namespace Mirelin.Maui.Models.Shared;

/// <summary>
/// One option of a Select2 picker, as its search source returns it to the page's script; an
/// out-of-stock product shows disabled.
/// </summary>
public sealed class Select2ResultDto
{
    public string Id { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string? Stock { get; set; }

    public string? Unit { get; set; }

    public bool OutOfStock { get; set; }
}
