/*
 * Shapes brand data for the UI: an editable form validated with data annotations, list rows, a
 * paged result, and save and delete outcomes built through Ok and Fail.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Brand;

public sealed class BrandEditModel
{
    public int ServerId { get; set; }

    /// <summary>
    /// Validation rejects an empty name and any name over 100 characters, each with its own
    /// message.
    /// </summary>
    [Required(ErrorMessage = "Brand Name is required.")]
    [StringLength(100, ErrorMessage = "Brand Name cannot exceed 100 characters.")]
    public string BrandName { get; set; } = string.Empty;
}

public sealed class BrandListItem
{
    public int ServerId { get; set; }
    public string BrandName { get; set; } = string.Empty;
    public int Count { get; set; }
    public string? AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }
    /// <summary>
    /// True only for negative ServerId values; zero and positive ids report false.
    /// </summary>
    public bool IsPendingCreate => ServerId < 0;
}

public sealed class BrandPagedResult
{
    public List<BrandListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}

/// <summary>
/// Ok carries the saved ServerId with an empty Message; Fail carries the message and leaves
/// ServerId at 0.
/// </summary>
public sealed class BrandSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ServerId { get; init; }

    public static BrandSaveResult Ok(int serverId) =>
        new()
        {
            Success = true,
            ServerId = serverId
        };

    public static BrandSaveResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}

/// <summary>
/// Ok sets only Success; Fail adds the message.
/// </summary>
public sealed class BrandDeleteResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static BrandDeleteResult Ok() => new() { Success = true };

    public static BrandDeleteResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
