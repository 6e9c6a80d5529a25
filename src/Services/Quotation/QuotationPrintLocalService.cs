/*
 * Assembles everything needed to print one quotation from local SQLite data. GetAsync loads the
 * live quotation by its local id and then fetches the customer, store and bank account whose
 * ServerId matches the quotation's ids. It then loads its detail lines and flattens them all into
 * a print model. Missing related rows do not fail the call: names fall back to "#id" labels and
 * other contact and account fields become empty strings.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;

namespace Mirelin.Maui.Services.Quotation;

public sealed class QuotationPrintLocalService
{
    private readonly LocalDatabase _localDatabase;

    public QuotationPrintLocalService(
        LocalDatabase localDatabase)
    {
        _localDatabase =
            localDatabase;
    }

    /// <summary>
    /// Returns null for a blank id or for a missing or locally deleted quotation; otherwise always
    /// returns a model, even when related rows are absent.
    /// </summary>
    public async Task<QuotationPrintModel?>
        GetAsync(
            string localId)
    {
        if (string.IsNullOrWhiteSpace(
            localId))
        {
            return null;
        }

        var db =
            await _localDatabase
                .GetConnectionAsync();

        var quotation =
            await db.Table<
                    LocalQuotation>()

                .Where(x =>
                    x.LocalId ==
                        localId
                    &&
                    !x.IsDeletedLocally)

                .FirstOrDefaultAsync();

        // Nothing else is queried when the quotation is missing, since the later lookups depend on
        // its ids.
        if (quotation is null)
        {
            return null;
        }

        // Related records are matched on ServerId against the quotation's stored ids;
        // FirstOrDefault takes one row if several share an id and null if none do.
        var customer =
            await db.Table<
                    LocalCustomer>()

                .Where(x =>
                    x.ServerId ==
                    quotation.CustomerId)

                .FirstOrDefaultAsync();

        var store =
            await db.Table<
                    LocalStore>()

                .Where(x =>
                    x.ServerId ==
                    quotation.StoreId)

                .FirstOrDefaultAsync();

        var bankAccount =
            await db.Table<
                    LocalBankAccount>()

                .Where(x =>
                    x.ServerId ==
                    quotation.BankAccountId)

                .FirstOrDefaultAsync();

        // Lines are tied by the quotation's local id and sorted by SQLite rowid, so they print in
        // a stable row order.
        var details =
            await db
                .QueryAsync<
                    LocalQuotationDetail>(
                    """
                    SELECT *
                    FROM QuotationDetails
                    WHERE QuotationLocalId = ?
                    ORDER BY rowid
                    """,
                    quotation.LocalId);

        // Totals, tax, discount and shipping are copied as stored, not recomputed from the detail
        // lines.
        return new QuotationPrintModel
        {
            LocalId =
                quotation.LocalId,

            ServerId =
                quotation.ServerId,

            QuotationDate =
                quotation.QuotationDate,

            ExpirationDate =
                quotation.ExpirationDate,

            CustomerId =
                quotation.CustomerId,

            CustomerName =
                customer?.Name
                ?? $"Customer #{quotation.CustomerId}",

            CustomerPhone =
                customer?.PhoneNumber
                ?? string.Empty,

            StoreId =
                quotation.StoreId,

            StoreName =
                store?.StoreName
                ?? $"Store #{quotation.StoreId}",

            OrderTax =
                quotation.OrderTax,

            Discount =
                quotation.Discount,

            ShippingCost =
                quotation.ShippingCost,

            TotalCost =
                quotation.TotalCost,

            QuotationStatus =
                quotation.QuotationStatus,

            Note =
                quotation.Note,

            BankAccountId =
                quotation.BankAccountId,

            BankName =
                bankAccount?.Name
                ?? $"Bank Account #{quotation.BankAccountId}",

            BankAccountNumber =
                bankAccount?.AccountNumber
                ?? string.Empty,

            BankAccountHolderName =
                bankAccount?.AccountHolderName
                ?? string.Empty,

            Details =
                details
                    .Select(x =>
                        new QuotationPrintDetailModel
                        {
                            ProductName =
                                x.ProductName,

                            SerialNo =
                                x.SerialNo,

                            NetUnitPrice =
                                x.NetUnitPrice,

                            Quantity =
                                x.Quantity,

                            LineDiscount =
                                x.LineDiscount,

                            Tax =
                                x.Tax,

                            Subtotal =
                                x.Subtotal
                        })
                    .ToList()
        };
    }
}
