/*
 * Data shapes for the customer list and for the results of saving or deleting a customer, with
 * each result built through its Ok or Fail factory.
 */
namespace Mirelin.Maui.Models.Customer;

public sealed class CustomerListItem
{
    public int ServerId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string PhoneNumber { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? IDNumber { get; set; }

    public decimal Balance { get; set; }

    public string? AddedByName { get; set; }

    public DateTime AddedDateTime { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// True only when ServerId is below zero, so -3 gives true while 0 and any positive id give
    /// false.
    /// </summary>
    public bool IsPendingCreate => ServerId < 0;
}

public sealed class CustomerSaveResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int ServerId { get; init; }

    /// <summary>
    /// Ok sets no Message, leaving it empty, and Fail leaves ServerId at 0.
    /// </summary>
    public static CustomerSaveResult Ok(int serverId) =>
        new() { Success = true, ServerId = serverId };

    public static CustomerSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class CustomerDeleteResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public static CustomerDeleteResult Ok() =>
        new() { Success = true };

    public static CustomerDeleteResult Fail(string message) =>
        new() { Success = false, Message = message };
}
