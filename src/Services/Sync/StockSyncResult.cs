/*
 * Holds the outcome of a stock synchronization, a success flag, a message and three balance
 * counts, created through the Ok and Fail factory methods.
 */
namespace Mirelin.Maui.Services.Sync;

public sealed class StockSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int BalanceCount { get; init; }
    public int StoreBalanceCount { get; init; }
    public int WarehouseBalanceCount { get; init; }

    /// <summary>
    /// Arguments are positional in the order balances, store balances, warehouse balances; Fail
    /// leaves all three counts at zero.
    /// </summary>
    public static StockSyncResult Ok(int b, int s, int w) => new()
    {
        Success = true,
        BalanceCount = b,
        StoreBalanceCount = s,
        WarehouseBalanceCount = w,
        Message = "Stock synchronized successfully."
    };

    public static StockSyncResult Fail(string m) => new() { Success = false, Message = m };
}
