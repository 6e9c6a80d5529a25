/*
 * Shapes category data for the UI: list rows with optional bonus and profit percentages, a paged
 * result, and save and delete outcomes built through Ok and Fail.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Category;

public sealed class CategoryListItem
{
    public int ServerId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset percentage stays distinct from 0.
    /// </summary>
    public decimal? BonusPercent { get; set; }
    public decimal? ProfitPercent { get; set; }
    public int Count { get; set; }
    public string? AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }
    /// <summary>
    /// True only for negative ServerId values; zero and positive ids report false.
    /// </summary>
    public bool IsPendingCreate => ServerId < 0;
}

public sealed class CategoryPagedResult
{
    public List<CategoryListItem> Items { get; init; } = new();
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int TotalCount { get; init; }
    public int FilteredCount { get; init; }
    public int TotalPages { get; init; }
}

public sealed class CategorySaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ServerId { get; init; }

    /// <summary>
    /// Ok returns the ServerId with an empty Message; Fail returns the message with ServerId left
    /// at 0.
    /// </summary>
    public static CategorySaveResult Ok(int serverId) =>
        new()
        {
            Success = true,
            ServerId = serverId
        };

    public static CategorySaveResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}

public sealed class CategoryDeleteResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Ok sets only Success; Fail adds the message.
    /// </summary>
    public static CategoryDeleteResult Ok() => new() { Success = true };

    public static CategoryDeleteResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
