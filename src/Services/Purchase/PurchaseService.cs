/*
 * Holds the result types returned when saving a purchase, creating its payment and deleting a
 * purchase, plus a service that reads purchase reference data from the local database. Each result
 * type pairs a Success flag with Ok and Fail factories, so callers check Success before trusting
 * the other fields. Each service method gets a connection from the shared LocalDatabase and runs
 * one query for suppliers, one supplier, a supplier balance, enabled payment methods or bank
 * accounts.
 */
#nullable enable
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;

namespace Mirelin.Maui.Services.Purchase;

public sealed class PurchaseSaveResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Only Ok sets this; a Fail result leaves it unassigned.
    /// </summary>
    public string LocalId { get; init; }
    public string OperationType { get; init; } = string.Empty;

    public static PurchaseSaveResult Ok(string localId, string operationType) =>
        new() { Success = true, LocalId = localId, OperationType = operationType };

    public static PurchaseSaveResult Fail(string message) =>
        new() { Success = false, Message = message };
}

internal sealed class CreatePurchasePaymentResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public decimal EnteredPaidAmount { get; init; }
    public string PaymentType { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so a Fail result still exposes a non-null Splits collection.
    /// </summary>
    public List<PurchasePendingPaymentSplitPayload> Splits { get; init; } = new();

    public static CreatePurchasePaymentResult Ok(
        decimal enteredPaidAmount,
        string paymentType,
        List<PurchasePendingPaymentSplitPayload> splits) =>
        new()
        {
            Success = true,
            EnteredPaidAmount = enteredPaidAmount,
            PaymentType = paymentType,
            Splits = splits
        };

    public static CreatePurchasePaymentResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class PurchaseDeleteResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Set by Ok from its argument; Fail leaves it false.
    /// </summary>
    public bool LocalOnly { get; init; }
    public string Message { get; init; } = string.Empty;

    public static PurchaseDeleteResult Ok(bool localOnly) =>
        new() { Success = true, LocalOnly = localOnly };

    public static PurchaseDeleteResult Fail(string message) =>
        new() { Success = false, Message = message };
}

public sealed class PurchaseReferenceLocalService
{
    private readonly LocalDatabase _localDatabase;

    public PurchaseReferenceLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<List<LocalSupplier>> GetSuppliersAsync()
    {
        var conn = await _localDatabase.GetConnectionAsync();
        // Suppliers flagged as deleted locally are hidden, and the rest are sorted by name.
        return await conn.Table<LocalSupplier>()
            .Where(x => !x.IsDeletedLocally)
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    public async Task<LocalSupplier?> GetSupplierAsync(int supplierId)
    {
        var conn = await _localDatabase.GetConnectionAsync();
        // Matches on the supplier's ServerId rather than a local key, returning null when it is
        // absent or deleted locally.
        return await conn.Table<LocalSupplier>()
            .Where(x => x.ServerId == supplierId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Balance is server_balance + pending_delta.
    /// </summary>
    public async Task<decimal> GetSupplierBalanceAsync(int supplierId)
    {
        var conn = await _localDatabase.GetConnectionAsync();
        var row = await conn.Table<LocalSupplierBalance>()
            .Where(x => x.SupplierId == supplierId)
            .FirstOrDefaultAsync();
        // For example, a ServerBalance of 120 with a PendingDelta of -20 gives 100; a supplier
        // with no balance row gives 0.
        return row is null ? 0m : row.ServerBalance + row.PendingDelta;
    }

    public async Task<List<LocalPaymentMethod>> GetEnabledPaymentMethodsAsync()
    {
        var conn = await _localDatabase.GetConnectionAsync();
        // Disabled payment methods are left out of the list.
        return await conn.Table<LocalPaymentMethod>()
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.PaymentMethodName)
            .ToListAsync();
    }

    public async Task<List<LocalBankAccount>> GetBankAccountsAsync()
    {
        var conn = await _localDatabase.GetConnectionAsync();
        // No filter is applied here, so every stored bank account is returned, sorted by name.
        return await conn.Table<LocalBankAccount>().OrderBy(x => x.Name).ToListAsync();
    }
}
