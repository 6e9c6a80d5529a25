/*
 * Loads and saves sale returns against the local SQLite store so the form can work without the
 * server. `GetForCreateAsync` and `GetForEditAsync` turn a stored sale (and, for edits, its
 * existing return) into a `SaleReturnEditModel`. `SaveAsync` validates that model against the
 * source sale, recomputes every amount from the sale's own lines and writes the return header and
 * detail rows. In the same transaction it records per-product stock effects and a customer balance
 * effect, flags the sale as returned, and inserts or refreshes a "SaleReturn" sync queue item.
 * Shared state is only the injected database and auth session; effect rows carry what later saves
 * need to compute incremental deltas.
 */
using SQLite;
using Microsoft.AspNetCore.Components;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;

namespace Mirelin.Maui.Services.SaleReturn
{
    /// <summary>
    /// Stateless apart from the two injected dependencies; each public method obtains its own
    /// connection and reads fresh rows, so nothing is cached between a load and a later save.
    /// </summary>
    public sealed class SaleReturnFormLocalService
    {
        /// <summary>
        /// Source of the SQLite connection used by every public method.
        /// </summary>
        private readonly LocalDatabase _localDatabase;
        /// <summary>
        /// Read only while saving, to fill the return person's id and display name for new returns.
        /// </summary>
        private readonly AuthSession _authSession;

        public SaleReturnFormLocalService(LocalDatabase localDatabase, AuthSession authSession)
        {
            _localDatabase = localDatabase;
            _authSession = authSession;
        }

        /// <summary>
        /// Returns payment methods filtered to `IsEnabled` and ordered by name, plus every bank
        /// account ordered by name; bank accounts are not filtered, so all stored accounts are
        /// offered.
        /// </summary>
        public async Task<(List<LocalPaymentMethod> Methods, List<LocalBankAccount> BankAccounts)>
            GetPaymentOptionsAsync()
        {
            SQLiteAsyncConnection db =
                await _localDatabase.GetConnectionAsync();

            List<LocalPaymentMethod> methods =
                await db
                    .Table<LocalPaymentMethod>()
                    .Where(x => x.IsEnabled)
                    .OrderBy(x => x.PaymentMethodName)
                    .ToListAsync();

            List<LocalBankAccount> bankAccounts =
                await db
                    .Table<LocalBankAccount>()
                    .OrderBy(x => x.Name)
                    .ToListAsync();

            return (methods, bankAccounts);
        }

        /// <summary>
        /// Builds an empty return for a sale. The checks run in order: blank id, missing or locally
        /// deleted sale, an existing non-deleted return, no sale lines, then missing customer or
        /// store. The first failing check decides the message, and nothing is written.
        /// </summary>
        public async Task<SaleReturnFormLoadResult> GetForCreateAsync(
            string saleLocalId)
        {
            if (string.IsNullOrWhiteSpace(saleLocalId))
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "Original Sale is required.");
            }

            SQLiteAsyncConnection db =
                await _localDatabase.GetConnectionAsync();

            LocalSale? sale =
                await db
                    .Table<LocalSale>()
                    .Where(x =>
                        x.LocalId == saleLocalId &&
                        !x.IsDeletedLocally)
                    .FirstOrDefaultAsync();

            if (sale is null)
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "Original Sale was not found locally.");
            }

            // Only one non-deleted return per sale is allowed; `SaveAsync` repeats this check for
            // new returns, because the sale could gain a return between load and save.
            LocalSaleReturn? existingReturn =
                await db
                    .Table<LocalSaleReturn>()
                    .Where(x =>
                        x.SaleLocalId == sale.LocalId &&
                        !x.IsDeletedLocally)
                    .FirstOrDefaultAsync();

            if (existingReturn is not null)
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "A Sale Return already exists for this Sale.");
            }

            List<LocalSaleDetail> saleDetails =
                await db
                    .Table<LocalSaleDetail>()
                    .Where(x => x.SaleLocalId == sale.LocalId)
                    .ToListAsync();

            if (saleDetails.Count == 0)
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "Original Sale has no products.");
            }

            // Customer and store are both fetched before either is checked, so when both are
            // missing the customer message is the one returned.
            LocalCustomer? customer =
                await db
                    .Table<LocalCustomer>()
                    .Where(x => x.ServerId == sale.CustomerId)
                    .FirstOrDefaultAsync();

            LocalStore? store =
                await db
                    .Table<LocalStore>()
                    .Where(x => x.ServerId == sale.StoreId)
                    .FirstOrDefaultAsync();

            if (customer is null)
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "Original Sale customer is not available locally. Synchronize first.");
            }

            if (store is null)
            {
                return
                    SaleReturnFormLoadResult.Fail(
                        "Original Sale store is not available locally. Synchronize first.");
            }

            // Reads the whole product table into memory and keys it by server id. Products without
            // a server id are dropped, and for duplicate server ids the first row returned wins.
            // Sale lines refer to products by this server id.
            var products =
                (await db.Table<LocalProduct>().ToListAsync())
                .Where(x => x.ServerId is not null)
                .GroupBy(x => x.ServerId!.Value)
                .ToDictionary(x => x.Key, x => x.First());

            // New header with a fresh 32-character "N"-format GUID. Quantities and money totals
            // start at zero; `ReturnTax` copies the sale's `OrderTax`, which `SaveAsync` treats as
            // a percentage. Payment type and splits are seeded from the sale with a zero amount
            // for the restored splits.
            var model = new SaleReturnEditModel
            {
                LocalId = Guid.NewGuid().ToString("N"),
                ServerId = null,
                SaleLocalId = sale.LocalId,
                SaleId = sale.ServerId,
                ReturnDate = DateTime.Now.Date,
                CustomerId = sale.CustomerId,
                CustomerName = customer.Name,
                StoreId = sale.StoreId,
                StoreName = store.StoreName,
                OriginalSaleSubtotalSum =
                    saleDetails.Sum(x => x.Subtotal),
                OriginalOrderDiscount = sale.Discount,
                OriginalOrderTax = sale.OrderTax,
                ReturnTax = sale.OrderTax,
                TotalDiscount = 0m,
                ShippingCost = 0m,
                TotalRefund = 0m,
                PaidAmount = 0m,
                RefundBalance = 0m,
                Status = "Completed",
                PaymentStatus = "Refunded",
                PaymentType = string.Join(", ", ReturnPaymentMethods.Split(sale.PaymentType)),
                PaymentSplits = ReturnPaymentMethods.Restore(sale.PaymentSplitsJson, sale.PaymentType, 0m),
                OriginalStatus = string.Empty,
                OriginalPaymentStatus = string.Empty,
                ExpectedChangedTicks = 0L
            };

            // Exactly one editable line per original sale line, in sale-line order. A product
            // missing locally still gets a line, labelled "Product #id" with an empty code.
            foreach (LocalSaleDetail detail in saleDetails)
            {
                products.TryGetValue(
                    detail.ProductId,
                    out LocalProduct? product);

                var line = new SaleReturnEditLineModel
                {
                    LocalId = Guid.NewGuid().ToString("N"),
                    ServerId = null,
                    ProductId = detail.ProductId,
                    ProductName =
                        product?.Name ??
                        $"Product #{detail.ProductId}",
                    ProductCode =
                        product?.Code ??
                        string.Empty,
                    SerialNo = detail.SerialNo,
                    NetUnitPrice = detail.NetUnitPrice,
                    SaleQty = detail.Quantity,
                    Quantity = 0m,
                    OriginalDiscount = detail.Discount,
                    Discount = 0m,
                    Tax = detail.Tax,
                    OriginalLineSubtotal = detail.Subtotal,
                    Subtotal = 0m
                };

                model.Details.Add(line);
            }

            // The model-level totals are left to the helper after all lines are in place, since
            // the header values set above are only zeros.
            SaleReturnCalculationHelper.Recalculate(model);

            return
                SaleReturnFormLoadResult.Ok(model);
        }

        /// <summary>
        /// Reloads a saved return for editing. Customer and store come from the return, but the
        /// lines are still driven by the original sale's details. A saved return detail whose
        /// product is not among the sale lines therefore does not appear in the form.
        /// </summary>
        public async Task<SaleReturnFormLoadResult> GetForEditAsync(
            string returnLocalId)
        {
            if (string.IsNullOrWhiteSpace(returnLocalId))
            {
                return SaleReturnFormLoadResult.Fail("Sale Return is required.");
            }

            SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

            LocalSaleReturn? saleReturn =
                await db.Table<LocalSaleReturn>()
                    .Where(x => x.LocalId == returnLocalId && !x.IsDeletedLocally)
                    .FirstOrDefaultAsync();

            if (saleReturn is null)
            {
                return SaleReturnFormLoadResult.Fail("Sale Return was not found locally.");
            }

            // A return without a sale link cannot be edited, because every quantity limit and
            // ratio is taken from the sale lines.
            if (string.IsNullOrWhiteSpace(saleReturn.SaleLocalId))
            {
                return SaleReturnFormLoadResult.Fail(
                    "Original Sale reference is missing. Synchronize again.");
            }

            LocalSale? sale =
                await db.Table<LocalSale>()
                    .Where(x => x.LocalId == saleReturn.SaleLocalId && !x.IsDeletedLocally)
                    .FirstOrDefaultAsync();

            if (sale is null)
            {
                return SaleReturnFormLoadResult.Fail("Original Sale was not found locally.");
            }

            List<LocalSaleDetail> saleDetails =
                await db.Table<LocalSaleDetail>()
                    .Where(x => x.SaleLocalId == sale.LocalId)
                    .ToListAsync();

            if (saleDetails.Count == 0)
            {
                return SaleReturnFormLoadResult.Fail("Original Sale has no products.");
            }

            List<LocalSaleReturnDetail> returnDetails =
                await db.Table<LocalSaleReturnDetail>()
                    .Where(x => x.SaleReturnLocalId == saleReturn.LocalId)
                    .ToListAsync();

            LocalCustomer? customer =
                await db.Table<LocalCustomer>()
                    .Where(x => x.ServerId == saleReturn.CustomerId)
                    .FirstOrDefaultAsync();

            LocalStore? store =
                await db.Table<LocalStore>()
                    .Where(x => x.ServerId == saleReturn.StoreId)
                    .FirstOrDefaultAsync();

            if (customer is null)
            {
                return SaleReturnFormLoadResult.Fail(
                    "Sale Return customer is not available locally. Synchronize first.");
            }

            if (store is null)
            {
                return SaleReturnFormLoadResult.Fail(
                    "Sale Return store is not available locally. Synchronize first.");
            }

            var products =
                (await db.Table<LocalProduct>().ToListAsync())
                .Where(x => x.ServerId is not null)
                .GroupBy(x => x.ServerId!.Value)
                .ToDictionary(x => x.Key, x => x.First());

            // Saved return lines are matched to sale lines by product id; if a product appears in
            // several return details only the first is used.
            Dictionary<int, LocalSaleReturnDetail> returnDetailMap =
                returnDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(x => x.Key, x => x.First());

            // `SaleId` falls back to the return's stored value when the local sale has no server
            // id yet. `ExpectedChangedTicks` and the Original* fields capture the stored state as
            // it was when loaded. Splits are restored against the saved `TotalRefund` rather than
            // zero.
            var model = new SaleReturnEditModel
            {
                LocalId = saleReturn.LocalId,
                ServerId = saleReturn.ServerId,
                SaleLocalId = sale.LocalId,
                SaleId = sale.ServerId ?? saleReturn.SaleId,
                ReturnDate = saleReturn.ReturnDate,
                CustomerId = saleReturn.CustomerId,
                CustomerName = customer.Name,
                StoreId = saleReturn.StoreId,
                StoreName = store.StoreName,
                OriginalSaleSubtotalSum = saleDetails.Sum(x => x.Subtotal),
                OriginalOrderDiscount = sale.Discount,
                OriginalOrderTax = sale.OrderTax,
                ReturnTax = sale.OrderTax,
                TotalDiscount = saleReturn.TotalDiscount,
                ShippingCost = 0m,
                TotalRefund = saleReturn.TotalRefund,
                PaidAmount = saleReturn.PaidAmount,
                RefundBalance = saleReturn.RefundBalance,
                Status = saleReturn.Status,
                PaymentStatus = saleReturn.PaymentStatus,
                PaymentType = saleReturn.PaymentType,
                PaymentSplits = ReturnPaymentMethods.Restore(saleReturn.PaymentSplitsJson, saleReturn.PaymentType, saleReturn.TotalRefund),
                ReturnReason = saleReturn.ReturnReason,
                Notes = saleReturn.Notes,
                ExpectedChangedTicks = saleReturn.LastChangedTicks,
                OriginalStatus = saleReturn.Status,
                OriginalPaymentStatus = saleReturn.PaymentStatus
            };

            foreach (LocalSaleDetail detail in saleDetails)
            {
                products.TryGetValue(detail.ProductId, out LocalProduct? product);
                returnDetailMap.TryGetValue(detail.ProductId, out LocalSaleReturnDetail? returnDetail);

                // Keeps the saved detail's local and server ids so a re-save updates rather than
                // duplicates. Discount and Subtotal are not set here; `RecalculateLine` derives
                // them from Quantity and the original line values.
                var line = new SaleReturnEditLineModel
                {
                    LocalId = returnDetail?.LocalId ?? Guid.NewGuid().ToString("N"),
                    ServerId = returnDetail?.ServerId,
                    ProductId = detail.ProductId,
                    ProductName = product?.Name ?? $"Product #{detail.ProductId}",
                    ProductCode = product?.Code ?? string.Empty,
                    SerialNo = returnDetail?.SerialNo ?? detail.SerialNo,
                    NetUnitPrice = detail.NetUnitPrice,
                    SaleQty = detail.Quantity,
                    Quantity = returnDetail?.Quantity ?? 0m,
                    OriginalDiscount = detail.Discount,
                    Tax = detail.Tax,
                    OriginalLineSubtotal = detail.Subtotal
                };

                SaleReturnCalculationHelper.RecalculateLine(line);
                model.Details.Add(line);
            }

            SaleReturnCalculationHelper.Recalculate(model);

            return SaleReturnFormLoadResult.Ok(model);
        }

        /// <summary>
        /// Validates and persists a return. Every read-only check runs before the transaction, and
        /// any failure returns a message without writing. Amounts in the model are not trusted:
        /// line and header totals are recomputed from the sale's stored lines. Returns the local id
        /// and whether the queued operation is "Create" or "Update".
        /// </summary>
        public async Task<SaleReturnSaveResult> SaveAsync(SaleReturnEditModel model)
        {
            if (model is null)
            {
                return SaleReturnSaveResult.Fail("Invalid Sale Return data.");
            }

            SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();

            if (string.IsNullOrWhiteSpace(model.SaleLocalId))
            {
                return SaleReturnSaveResult.Fail("Original Sale is required.");
            }

            LocalSale? sourceSale =
                await db.Table<LocalSale>()
                    .Where(x => x.LocalId == model.SaleLocalId && !x.IsDeletedLocally)
                    .FirstOrDefaultAsync();

            if (sourceSale is null)
            {
                return SaleReturnSaveResult.Fail("Original Sale was not found locally.");
            }

            List<LocalSaleDetail> saleDetails =
                await db.Table<LocalSaleDetail>()
                    .Where(x => x.SaleLocalId == sourceSale.LocalId)
                    .ToListAsync();

            if (saleDetails.Count == 0)
            {
                return SaleReturnSaveResult.Fail("Original Sale has no products.");
            }

            // Customer and store are taken from the source sale, not from the model, so the form
            // cannot move a return to another customer or store.
            int customerId = sourceSale.CustomerId;
            int storeId = sourceSale.StoreId;

            LocalCustomer? customer =
                await db.Table<LocalCustomer>()
                    .Where(x => x.ServerId == customerId)
                    .FirstOrDefaultAsync();

            if (customer is null)
            {
                return SaleReturnSaveResult.Fail("Original Sale customer is not available locally.");
            }

            LocalStore? store =
                await db.Table<LocalStore>()
                    .Where(x => x.ServerId == storeId)
                    .FirstOrDefaultAsync();

            if (store is null)
            {
                return SaleReturnSaveResult.Fail("Original Sale store is not available locally.");
            }

            // An unknown or blank `model.LocalId` leaves `existing` null and the save is treated
            // as a new return, which triggers the one-return-per-sale check below.
            LocalSaleReturn? existing = null;

            if (!string.IsNullOrWhiteSpace(model.LocalId))
            {
                existing =
                    await db.Table<LocalSaleReturn>()
                        .Where(x =>
                            x.LocalId == model.LocalId &&
                            !x.IsDeletedLocally)
                        .FirstOrDefaultAsync();
            }

            if (existing is null)
            {
                LocalSaleReturn? existingForSale =
                    await db.Table<LocalSaleReturn>()
                        .Where(x =>
                            x.SaleLocalId == sourceSale.LocalId &&
                            !x.IsDeletedLocally)
                        .FirstOrDefaultAsync();

                if (existingForSale is not null)
                {
                    return SaleReturnSaveResult.Fail("A Sale Return already exists for this Sale.");
                }
            }

            // The previous detail rows are kept in memory before they are deleted in the
            // transaction; the stock effect step uses them as a baseline for server-backed
            // returns.
            List<LocalSaleReturnDetail> existingDetails =
                existing is null
                    ? new List<LocalSaleReturnDetail>()
                    : await db.Table<LocalSaleReturnDetail>()
                        .Where(x => x.SaleReturnLocalId == existing.LocalId)
                        .ToListAsync();

            // Editing is refused while any acknowledged stock or customer effect row exists for
            // this return. The effect helpers throw the same condition inside the transaction, but
            // checking here gives a clearer message without opening a write.
            if (existing is not null)
            {
                int pendingStockEffects = await db.Table<LocalSaleReturnStockEffect>()
                    .Where(x =>
                        x.SaleReturnLocalId == existing.LocalId &&
                        x.IsAcknowledged)
                    .CountAsync();

                if (pendingStockEffects > 0)
                {
                    return SaleReturnSaveResult.Fail(
                        "This Sale Return was synchronized but Stock refresh is still pending. Synchronize again before editing.");
                }

                int pendingCustomerEffects = await db.Table<LocalSaleReturnCustomerEffect>()
                    .Where(x =>
                        x.SaleReturnLocalId == existing.LocalId &&
                        x.IsAcknowledged)
                    .CountAsync();

                if (pendingCustomerEffects > 0)
                {
                    return SaleReturnSaveResult.Fail(
                        "This Sale Return was synchronized but Customer balance refresh is still pending. Synchronize again before editing.");
                }
            }

            SyncQueueItem? existingQueue = null;
            SaleReturnPendingPayload? existingPayload = null;

            if (existing is not null)
            {
                // Finds the queue item belonging to this return by scanning every "SaleReturn"
                // item in memory. Only Pending or NeedsReview items are considered. The payload's
                // `LocalId` must match ordinally, and the first match stops the scan.
                List<SyncQueueItem> queueItems =
                    await db.Table<SyncQueueItem>()
                        .Where(x => x.Module == "SaleReturn")
                        .ToListAsync();

                foreach (SyncQueueItem queue in queueItems)
                {
                    if (queue.Status != "Pending" &&
                        queue.Status != "NeedsReview")
                    {
                        continue;
                    }

                    try
                    {
                        var payload =
                            JsonSerializer.Deserialize<
                                SaleReturnPendingPayload>(
                                queue.PayloadJson);

                        if (payload is not null &&
                            string.Equals(
                                payload.LocalId,
                                existing.LocalId,
                                StringComparison.Ordinal))
                        {
                            existingQueue = queue;
                            existingPayload = payload;
                            break;
                        }
                    }
                    catch
                    {
                        // Ignore unrelated corrupt records.
                    }
                }
            }

            // A matching queue item that has already been attempted blocks the edit unless it is
            // in NeedsReview; once the save succeeds, the item is reset to Pending with zero
            // attempts.
            if (existingQueue is not null &&
                existingQueue.AttemptCount > 0 &&
                !string.Equals(
                    existingQueue.Status,
                    "NeedsReview",
                    StringComparison.Ordinal))
            {
                return SaleReturnSaveResult.Fail(
                    "This Sale Return has a previously attempted synchronization. Synchronize it before editing.");
            }

            // Blank or whitespace status falls back to the stored status, then "Completed". Only
            // Completed or Pending pass, compared case-insensitively and kept in the caller's
            // casing. A stored Completed return stays Completed: saved as "Completed", a model
            // "Pending" still ends as "Completed".
            string status =
                CleanOptional(model.Status)
                ?? existing?.Status
                ?? "Completed";

            if (!string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
            {
                return SaleReturnSaveResult.Fail("Invalid Sale Return status.");
            }

            if (existing is not null &&
                string.Equals(existing.Status, "Completed", StringComparison.OrdinalIgnoreCase))
            {
                status = "Completed";
            }

            // Payment status follows the same fallback chain. A stored Refunded or AccountCredit
            // status is locked and overrides the model, so only a return stored as Non-Refundable
            // can change its payment status.
            string paymentStatus =
                CleanOptional(model.PaymentStatus)
                ?? existing?.PaymentStatus
                ?? "Refunded";

            if (
                !string.Equals(paymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(paymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(paymentStatus, "Non-Refundable", StringComparison.OrdinalIgnoreCase))
            {
                return
                    SaleReturnSaveResult.Fail(
                        "Invalid Payment Status.");
            }

            if (
                existing is not null &&
                string.Equals(existing.PaymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase))
            {
                paymentStatus = "Refunded";
            }
            else if (
                existing is not null &&
                string.Equals(existing.PaymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase))
            {
                paymentStatus = "AccountCredit";
            }

            // A method passes if it is currently enabled or was already used by this return or the
            // source sale. A method disabled since the sale can therefore still be kept. An empty
            // selection always fails.
            List<string> selectedMethods = ReturnPaymentMethods.Split(model.PaymentType);
            List<LocalPaymentMethod> enabledMethods =
                await db.Table<LocalPaymentMethod>()
                    .Where(x => x.IsEnabled)
                    .ToListAsync();

            var enabledMethodSet =
                enabledMethods
                    .Select(x => ReturnPaymentMethods.Normalize(x.PaymentMethodName))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var previousMethodSet =
                ReturnPaymentMethods
                    .Split(existing?.PaymentType)
                    .Concat(ReturnPaymentMethods.Split(sourceSale.PaymentType))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (selectedMethods.Count == 0 ||
                selectedMethods.Any(x =>
                    !enabledMethodSet.Contains(x) &&
                    !previousMethodSet.Contains(x)))
            {
                return SaleReturnSaveResult.Fail("Select a valid Payment Type.");
            }

            // Stored payment type is rebuilt from the parsed list, joined with ", ".
            string paymentType = string.Join(", ", selectedMethods);

            // Reason and notes are trimmed and whitespace-only text becomes null; the
            // 500-character limit applies to the trimmed text.
            string? returnReason = CleanOptional(model.ReturnReason);
            if (returnReason?.Length > 500)
            {
                return SaleReturnSaveResult.Fail("Reason cannot exceed 500 characters.");
            }

            string? notes = CleanOptional(model.Notes);
            if (notes?.Length > 500)
            {
                return SaleReturnSaveResult.Fail("Notes cannot exceed 500 characters.");
            }

            // Null details are treated as an empty list, which makes every return quantity zero
            // below.
            List<SaleReturnEditLineModel> submittedDetails =
                model.Details ?? new List<SaleReturnEditLineModel>();

            var originalProductIds =
                saleDetails
                    .Select(x => x.ProductId)
                    .ToHashSet();

            // Lines with a product id of zero or less are ignored; any other product must appear
            // in the source sale.
            foreach (SaleReturnEditLineModel line in submittedDetails)
            {
                if (line.ProductId <= 0)
                {
                    continue;
                }

                if (!originalProductIds.Contains(line.ProductId))
                {
                    return SaleReturnSaveResult.Fail(
                        $"Product #{line.ProductId} does not belong to the original Sale.");
                }
            }

            var localDetails = new List<LocalSaleReturnDetail>();
            var pendingDetails = new List<SaleReturnPendingDetailPayload>();
            decimal subtotalSum = 0m;

            // The loop runs over the sale lines, not the submitted lines, so exactly one detail is
            // produced per sale line. A sale line with no submitted counterpart gets quantity
            // zero. If two submitted lines share a product, only the first is used.
            foreach (LocalSaleDetail source in saleDetails)
            {
                SaleReturnEditLineModel? submitted =
                    submittedDetails.FirstOrDefault(x => x.ProductId == source.ProductId);

                decimal returnQty = submitted?.Quantity ?? 0m;

                if (returnQty < 0)
                {
                    return SaleReturnSaveResult.Fail(
                        $"Return quantity for Product #{source.ProductId} cannot be negative.");
                }

                if (returnQty > source.Quantity)
                {
                    return SaleReturnSaveResult.Fail(
                        $"Return quantity cannot exceed sold quantity for Product #{source.ProductId}.");
                }

                // Discount and subtotal are prorated by the returned share of the sold quantity.
                // For example, with 4 sold, 1 returned, discount 2.00 and subtotal 40.00, the
                // ratio is 0.25, the line discount 0.50 and the line subtotal 10.00. A
                // non-positive sold quantity gives ratio 0.
                decimal ratio =
                    source.Quantity <= 0
                        ? 0m
                        : returnQty / source.Quantity;

                decimal lineDiscount =
                    SaleReturnCalculationHelper.RoundMoney(source.Discount * ratio);

                decimal lineSubtotal =
                    SaleReturnCalculationHelper.RoundMoney(source.Subtotal * ratio);

                subtotalSum += lineSubtotal;

                LocalSaleReturnDetail? existingDetail =
                    existingDetails.FirstOrDefault(x => x.ProductId == source.ProductId);

                // Local id prefers the submitted line's id, then the stored detail's, then a new
                // GUID; server id prefers the stored detail. `SaleReturnLocalId` is provisional
                // and is overwritten once the final return id is known.
                var localDetail = new LocalSaleReturnDetail
                {
                    LocalId =
                        string.IsNullOrWhiteSpace(submitted?.LocalId)
                            ? existingDetail?.LocalId ?? Guid.NewGuid().ToString("N")
                            : submitted.LocalId,
                    ServerId = existingDetail?.ServerId ?? submitted?.ServerId,
                    SaleReturnLocalId = model.LocalId,
                    ProductId = source.ProductId,
                    SerialNo = submitted?.SerialNo ?? source.SerialNo,
                    NetUnitPrice = source.NetUnitPrice,
                    SaleQty = source.Quantity,
                    Quantity = returnQty,
                    Discount = lineDiscount,
                    Tax = source.Tax,
                    Subtotal = lineSubtotal
                };

                localDetails.Add(localDetail);

                // Payload detail copies the computed values but no local or server ids; the server
                // receives the lines by product.
                pendingDetails.Add(
                    new SaleReturnPendingDetailPayload
                    {
                        ProductId = localDetail.ProductId,
                        SerialNo = localDetail.SerialNo,
                        NetUnitPrice = localDetail.NetUnitPrice,
                        SaleQty = localDetail.SaleQty,
                        Quantity = localDetail.Quantity,
                        Discount = localDetail.Discount,
                        Tax = localDetail.Tax,
                        Subtotal = localDetail.Subtotal
                    });
            }

            // Header totals are proportional to the sale. With sale lines totalling 100.00, sale
            // discount 10.00, OrderTax 5 and returned subtotal 40.00: discount is 4.00, tax is
            // 5/100 × 40 = 2.00, and refund is 40 + 2 − 4 = 38.00. A negative result is clamped to
            // 0.
            decimal totalSubtotalSum =
                saleDetails.Sum(x => x.Subtotal);

            decimal returnTax = sourceSale.OrderTax;

            decimal totalDiscount =
                totalSubtotalSum <= 0
                    ? 0m
                    : SaleReturnCalculationHelper.RoundMoney(
                        sourceSale.Discount *
                        subtotalSum /
                        totalSubtotalSum);

            decimal taxAmount =
                SaleReturnCalculationHelper.RoundMoney(
                    returnTax / 100m * subtotalSum);

            decimal totalRefund =
                SaleReturnCalculationHelper.RoundMoney(
                    Math.Max(
                        subtotalSum +
                        taxAmount -
                        totalDiscount,
                        0m));

            // A new return needs a positive refund and at least one line with quantity ≥ 1, so
            // fractional-only returns such as 0.5 fail. Edits skip this check and may reduce a
            // return to zero.
            if (existing is null &&
                (totalRefund <= 0m ||
                 !pendingDetails.Any(x => x.Quantity >= 1m)))
            {
                return SaleReturnSaveResult.Fail(
                    "Return quantity must be at least 1 and Total Refund greater than 0.");
            }

            // One split per selected method, in selection order. Each reuses the first submitted
            // split whose normalized name matches case-insensitively, or a fresh split otherwise,
            // and names are then normalized. When Cash is the only method, its amount is set to
            // the total refund regardless of input.
            var paymentSplits = selectedMethods
                .Select(method => model.PaymentSplits.FirstOrDefault(x => string.Equals(ReturnPaymentMethods.Normalize(x.PaymentMethodName), method, StringComparison.OrdinalIgnoreCase)) ?? new ReturnPaymentSplit { PaymentMethodName = method })
                .ToList();
            foreach (var split in paymentSplits) split.PaymentMethodName = ReturnPaymentMethods.Normalize(split.PaymentMethodName);
            if (paymentSplits.Count == 1 && paymentSplits[0].PaymentMethodName.Equals("Cash", StringComparison.OrdinalIgnoreCase))
            {
                paymentSplits[0].Amount = totalRefund;
            }

            // Every Bank Transfer split must reference the server id of a locally stored bank
            // account.
            var bankIds = (await db.Table<LocalBankAccount>().ToListAsync()).Select(x => x.ServerId).ToHashSet();
            if (paymentSplits.Any(x => x.PaymentMethodName.Equals("Bank Transfer", StringComparison.OrdinalIgnoreCase) && (!x.BankAccountId.HasValue || !bankIds.Contains(x.BankAccountId.Value))))
                return SaleReturnSaveResult.Fail("Select a Bank Account for Bank Transfer.");
            // Amount rules apply only when Refunded: no negative split, no zero split when the
            // refund is positive, and a sum within 0.01 of the refund. For a 38.00 refund, 20.00 +
            // 17.995 passes (off by 0.005) while 20.00 + 17.98 fails (off by 0.02).
            if (string.Equals(paymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase) && (paymentSplits.Any(x => x.Amount < 0m || (x.Amount == 0m && totalRefund > 0m)) || Math.Abs(paymentSplits.Sum(x => x.Amount) - totalRefund) > 0.01m))
                return SaleReturnSaveResult.Fail("Payment split amounts must equal Total Refund and be greater than 0.");

            // Refunded and AccountCredit count the whole refund as paid; Non-Refundable records
            // zero.
            decimal paidAmount =
                string.Equals(paymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(paymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase)
                    ? totalRefund
                    : 0m;

            // An unset date falls back to the stored date, then today; the time part is dropped.
            DateTime returnDate =
                model.ReturnDate == default
                    ? existing?.ReturnDate ?? DateTime.Now.Date
                    : model.ReturnDate.Date;

            DateTime now = DateTime.Now;

            // Fallback chain for the person name: full name, then email, then "Unknown". It only
            // reaches the row for new returns, because a stored name is preserved.
            string? createdByName =
                _authSession.Current?.FullName;

            if (string.IsNullOrWhiteSpace(createdByName))
            {
                createdByName =
                    _authSession.Current?.Email;
            }

            if (string.IsNullOrWhiteSpace(createdByName))
            {
                createdByName = "Unknown";
            }

            // A stored return keeps its id; otherwise the model's id is used, or a new GUID if
            // that is blank. The details are then pointed at this id.
            string localReturnId =
                existing?.LocalId
                ?? (string.IsNullOrWhiteSpace(model.LocalId)
                    ? Guid.NewGuid().ToString("N")
                    : model.LocalId);

            foreach (LocalSaleReturnDetail detail in localDetails)
            {
                detail.SaleReturnLocalId = localReturnId;
            }

            // Creation fields, person fields and `LastChangedTicks` are carried over from the
            // stored row. `UpdatedDateTime` is set only on edits. Shipping and refund balance are
            // always zero.
            var saleReturn = new LocalSaleReturn
            {
                LocalId = localReturnId,
                ServerId = existing?.ServerId,
                SaleLocalId = sourceSale.LocalId,
                SaleId = sourceSale.ServerId ?? existing?.SaleId,
                ReturnDate = returnDate,
                CustomerId = customerId,
                StoreId = storeId,
                ReturnTax = returnTax,
                TotalDiscount = totalDiscount,
                ShippingCost = 0m,
                TotalRefund = totalRefund,
                PaidAmount = paidAmount,
                RefundBalance = 0m,
                Status = status,
                PaymentStatus = paymentStatus,
                PaymentType = paymentType,
                PaymentSplitsJson = JsonSerializer.Serialize(paymentSplits),
                ReturnReason = returnReason,
                Notes = notes,
                AddedDateTime =
                    existing?.AddedDateTime ?? now,
                UpdatedDateTime =
                    existing is null ? null : now,
                SalesReturnPersonUserId =
                    existing?.SalesReturnPersonUserId
                    ?? _authSession.UserId,
                SalesReturnPersonName =
                    existing?.SalesReturnPersonName
                    ?? createdByName,
                IsDeletedLocally = false,
                LastChangedTicks =
                    existing?.LastChangedTicks ?? 0L
            };

            // "Update" only when the stored return has a positive server id. A still-queued return
            // without a server id stays "Create", so the server receives a single create carrying
            // the latest payload.
            string operationType =
                existing?.ServerId is > 0
                    ? "Update"
                    : "Create";

            if (existingQueue is not null &&
                existingPayload is not null &&
                existing?.ServerId is null)
            {
                operationType = "Create";
            }

            // `BaseServerVersion` carries the stored change ticks (0 for new returns) so the
            // server side can compare versions; the payload mirrors the header row.
            var pendingPayload = new SaleReturnPendingPayload
            {
                LocalId = saleReturn.LocalId,
                ServerId = saleReturn.ServerId,
                BaseServerVersion = saleReturn.LastChangedTicks,
                SaleLocalId = sourceSale.LocalId,
                SaleId = sourceSale.ServerId ?? saleReturn.SaleId,
                ReturnDate = saleReturn.ReturnDate,
                CustomerId = saleReturn.CustomerId,
                StoreId = saleReturn.StoreId,
                ReturnTax = saleReturn.ReturnTax,
                TotalDiscount = saleReturn.TotalDiscount,
                ShippingCost = 0m,
                TotalRefund = saleReturn.TotalRefund,
                PaidAmount = saleReturn.PaidAmount,
                RefundBalance = 0m,
                Status = saleReturn.Status,
                PaymentStatus = saleReturn.PaymentStatus,
                PaymentType = saleReturn.PaymentType,
                PaymentSplits = paymentSplits,
                ReturnReason = saleReturn.ReturnReason,
                Notes = saleReturn.Notes,
                Details = pendingDetails
            };

            string payloadJson =
                JsonSerializer.Serialize(pendingPayload);

            try
            {
                // Every write runs on one connection inside a single transaction. An exception
                // from any step, including the stock and customer checks, propagates out of the
                // callback and rolls back everything written before it.
                await db.RunInTransactionAsync(connection =>
                {
                    if (existing is null)
                    {
                        connection.Insert(saleReturn);
                    }
                    else
                    {
                        connection.Update(saleReturn);
                    }

                    // Details are replaced wholesale: all rows for this return are deleted, then
                    // the freshly computed set is inserted.
                    connection.Execute(
                        """
                        DELETE FROM SaleReturnDetails
                        WHERE SaleReturnLocalId = ?
                        """,
                        saleReturn.LocalId);

                    foreach (LocalSaleReturnDetail detail in localDetails)
                    {
                        connection.Insert(detail);
                    }

                    // Effects are applied after the detail rows are written but compare against
                    // `existingDetails` captured before the delete, so the baseline reflects the
                    // previously saved quantities.
                    ApplySaleReturnStockEffectsForSave(
                        connection,
                        saleReturn,
                        existing,
                        existingDetails,
                        localDetails);

                    ApplySaleReturnCustomerEffectForSave(
                        connection,
                        saleReturn,
                        existing);

                    // The source sale is flagged as having a return in the same transaction.
                    sourceSale.IsReturn = true;
                    connection.Update(sourceSale);

                    // A matching queue item is rewritten in place and made fresh (Pending, zero
                    // attempts, no error) instead of adding a second item for the same return.
                    if (existingQueue is not null)
                    {
                        existingQueue.OperationType = operationType;
                        existingQueue.PayloadJson = payloadJson;
                        existingQueue.Status = "Pending";
                        existingQueue.LastError = null;
                        existingQueue.AttemptCount = 0;
                        existingQueue.LastAttemptAtUtc = null;

                        connection.Update(existingQueue);
                    }
                    else
                    {
                        var queue = new SyncQueueItem
                        {
                            OperationId = Guid.NewGuid().ToString("N"),
                            Module = "SaleReturn",
                            OperationType = operationType,
                            PayloadJson = payloadJson,
                            Status = "Pending",
                            AttemptCount = 0,
                            LastError = null,
                            LastAttemptAtUtc = null,
                            CreatedAtUtc = DateTime.UtcNow
                        };

                        connection.Insert(queue);
                    }
                });
            }
            catch (InvalidOperationException pendingStockException)
            {
                return SaleReturnSaveResult.Fail(pendingStockException.Message);
            }
            catch
            {
                return SaleReturnSaveResult.Fail("Unable to save Sale Return locally.");
            }

            return SaleReturnSaveResult.Ok(saleReturn.LocalId, operationType);
        }

        /// <summary>
        /// Keeps one effect row per product for this return and store, holding the stock delta this
        /// return currently contributes. Each save pushes only the change in that delta into the
        /// store's pending stock, so repeated saves never double-count.
        /// </summary>
        private static void ApplySaleReturnStockEffectsForSave(
            SQLiteConnection connection,
            LocalSaleReturn saleReturn,
            LocalSaleReturn? existingReturn,
            List<LocalSaleReturnDetail> existingDetails,
            List<LocalSaleReturnDetail> newDetails)
        {
            var existingEffects =
                connection.Table<LocalSaleReturnStockEffect>()
                    .Where(x => x.SaleReturnLocalId == saleReturn.LocalId)
                    .ToList();

            // Acknowledged effects block the save with an exception, which aborts the surrounding
            // transaction.
            if (existingEffects.Any(x => x.IsAcknowledged))
            {
                throw new InvalidOperationException(
                    "Sale Return Stock is awaiting server refresh.");
            }

            var effectsByProduct =
                existingEffects
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(x => x.Key, x => x.First());

            // A server-backed return already moved server stock by its synced quantities, so
            // deltas are measured against those; an unsynced return's delta is its full quantity.
            bool hasServerBaseline =
                existingReturn?.ServerId is > 0;

            // Baseline order: `BaseQuantity` recorded on earlier effects, then the pre-save detail
            // quantities for server-backed returns, otherwise none. Once effects exist the
            // baseline stays fixed across later edits.
            Dictionary<int, decimal> baseQuantities;
            if (existingEffects.Count > 0)
            {
                baseQuantities = existingEffects
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        x => x.Key,
                        x => x.First().BaseQuantity);
            }
            else if (hasServerBaseline)
            {
                baseQuantities = existingDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        x => x.Key,
                        x => x.Sum(y => y.Quantity));
            }
            else
            {
                baseQuantities = new Dictionary<int, decimal>();
            }

            var newQuantities =
                newDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        x => x.Key,
                        x => x.Sum(y => y.Quantity));

            // The union of product ids includes products whose quantity dropped to nothing, so
            // their earlier delta is reversed rather than left behind.
            foreach (int productId in
                     baseQuantities.Keys
                         .Concat(newQuantities.Keys)
                         .Concat(effectsByProduct.Keys)
                         .Distinct()
                         .ToList())
            {
                LocalSaleReturnStockEffect? existingEffect =
                    effectsByProduct.GetValueOrDefault(productId);

                decimal oldDelta =
                    existingEffect?.Delta ?? 0m;

                decimal baseQuantity =
                    baseQuantities.GetValueOrDefault(
                        productId,
                        0m);

                decimal newQuantity =
                    newQuantities.GetValueOrDefault(
                        productId,
                        0m);

                // Worked example for a server-backed return synced with quantity 3 and no effects
                // yet: base is 3. Editing to 5 gives newDelta 2 and adds +2 to stock. Editing
                // again to 1 gives newDelta −2 against oldDelta 2, so −4 is applied. For an
                // unsynced return, saving 3 adds +3 and editing to 1 applies −2.
                decimal newDelta =
                    hasServerBaseline
                        ? newQuantity - baseQuantity
                        : newQuantity;

                decimal deltaChange =
                    newDelta - oldDelta;

                if (deltaChange != 0m)
                {
                    AddSaleReturnStockPendingDelta(
                        connection,
                        productId,
                        saleReturn.StoreId,
                        deltaChange);
                }

                // With no baseline, no quantity and no delta there is nothing to track, so the
                // effect row is removed or never created.
                if (baseQuantity == 0m &&
                    newQuantity == 0m &&
                    newDelta == 0m)
                {
                    if (existingEffect is not null)
                    {
                        connection.Delete(existingEffect);
                    }

                    continue;
                }

                LocalSaleReturnStockEffect effect =
                    existingEffect ??
                    new LocalSaleReturnStockEffect
                    {
                        EffectKey =
                            LocalSaleReturnStockEffect.BuildKey(
                                saleReturn.LocalId,
                                productId,
                                saleReturn.StoreId),
                        SaleReturnLocalId = saleReturn.LocalId,
                        ProductId = productId,
                        StoreId = saleReturn.StoreId
                    };

                // Each rewrite leaves the effect unacknowledged, with the baseline it was computed
                // from, and upserts it by its key.
                effect.Delta = newDelta;
                effect.BaseQuantity = baseQuantity;
                effect.IsServerBackedBaseline = hasServerBaseline;
                effect.IsAcknowledged = false;
                effect.UpdatedAtUtc = DateTime.UtcNow;

                connection.InsertOrReplace(effect);
            }
        }

        /// <summary>
        /// Adjusts the pending stock of one product at one store. The key is built from product id,
        /// "Store" and store id.
        /// </summary>
        private static void AddSaleReturnStockPendingDelta(
            SQLiteConnection connection,
            int productId,
            int storeId,
            decimal delta)
        {
            if (delta == 0m)
            {
                return;
            }

            string balanceKey =
                LocalStockBalance.BuildKey(
                    productId,
                    "Store",
                    storeId);

            LocalStockBalance? balance =
                connection.Find<LocalStockBalance>(balanceKey);

            // Without a snapshot, a reduction cannot be checked and throws. An increase creates a
            // snapshot with server quantity 0 and the delta as pending.
            if (balance is null)
            {
                if (delta < 0m)
                {
                    throw new InvalidOperationException(
                        $"Unable to reduce returned Stock for Product #{productId} because no local Stock snapshot exists.");
                }

                connection.Insert(
                    new LocalStockBalance
                    {
                        BalanceKey = balanceKey,
                        ProductId = productId,
                        LocationType = "Store",
                        LocationId = storeId,
                        ServerQuantity = 0m,
                        PendingDelta = delta,
                        LastSyncedAtUtc = DateTime.UtcNow
                    });

                return;
            }

            // Rejects any change that would take server plus pending stock below zero. For
            // example, server 2 with pending 0 and a delta of −3 gives −1 and throws.
            if (balance.ServerQuantity + balance.PendingDelta + delta < 0m)
            {
                throw new InvalidOperationException(
                    $"Sale Return change would make local Stock negative for Product #{productId}.");
            }

            balance.PendingDelta += delta;
            connection.Update(balance);
        }

        /// <summary>
        /// Tracks the customer balance impact of this return in a single effect row, using the same
        /// baseline-and-delta scheme as the stock effects.
        /// </summary>
        private static void ApplySaleReturnCustomerEffectForSave(
            SQLiteConnection connection,
            LocalSaleReturn saleReturn,
            LocalSaleReturn? existingReturn)
        {
            LocalSaleReturnCustomerEffect? existingEffect =
                connection.Table<LocalSaleReturnCustomerEffect>()
                    .FirstOrDefault(x =>
                        x.SaleReturnLocalId == saleReturn.LocalId);

            if (existingEffect?.IsAcknowledged == true)
            {
                throw new InvalidOperationException(
                    "Sale Return Customer balance is awaiting server refresh.");
            }

            decimal oldDelta = existingEffect?.BalanceDelta ?? 0m;
            bool hasServerBaseline = existingReturn?.ServerId is > 0;
            // Baseline is the impact recorded on an earlier effect, otherwise the impact computed
            // from the stored server-backed return, otherwise zero.
            decimal baseImpact =
                existingEffect?.BaseBalanceImpact ??
                (hasServerBaseline
                    ? CalculateSaleReturnBalanceImpact(
                        existingReturn!.CustomerId,
                        existingReturn.PaymentStatus,
                        existingReturn.TotalRefund)
                    : 0m);

            decimal newImpact =
                CalculateSaleReturnBalanceImpact(
                    saleReturn.CustomerId,
                    saleReturn.PaymentStatus,
                    saleReturn.TotalRefund);

            // Worked example for a server-backed AccountCredit return of 50.00 with no effect yet:
            // base 50. Saving with a 30.00 refund gives newImpact 30, newDelta −20 and oldDelta 0,
            // so −20 goes to the customer's pending balance.
            decimal newDelta =
                hasServerBaseline
                    ? newImpact - baseImpact
                    : newImpact;

            decimal deltaChange = newDelta - oldDelta;

            if (deltaChange != 0m)
            {
                AddSaleReturnCustomerPendingDelta(
                    connection,
                    saleReturn.CustomerId,
                    deltaChange);
            }

            // Unsynced returns with no impact drop their effect row. A server-backed return keeps
            // its row even at zero, so its baseline survives later edits.
            if (!hasServerBaseline && newDelta == 0m)
            {
                if (existingEffect is not null)
                {
                    connection.Delete(existingEffect);
                }
                return;
            }

            LocalSaleReturnCustomerEffect effect =
                existingEffect ??
                new LocalSaleReturnCustomerEffect
                {
                    SaleReturnLocalId = saleReturn.LocalId
                };

            effect.CustomerId = saleReturn.CustomerId;
            effect.BalanceDelta = newDelta;
            effect.BaseBalanceImpact = baseImpact;
            effect.IsServerBackedBaseline = hasServerBaseline;
            effect.IsAcknowledged = false;
            effect.UpdatedAtUtc = DateTime.UtcNow;

            connection.InsertOrReplace(effect);
        }

        /// <summary>
        /// Customer id 1 and non-positive refunds have no balance impact; otherwise only
        /// AccountCredit counts, with the full refund. A 38.00 Refunded return gives 0, while an
        /// AccountCredit one gives 38.00.
        /// </summary>
        private static decimal CalculateSaleReturnBalanceImpact(
            int customerId,
            string paymentStatus,
            decimal totalRefund)
        {
            if (customerId == 1 || totalRefund <= 0m)
            {
                return 0m;
            }

            return string.Equals(paymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase)
                ? totalRefund
                : 0m;
        }

        /// <summary>
        /// Customer id 1 and zero deltas are skipped. A missing balance row is created with server
        /// balance 0, and unlike stock no lower bound is enforced.
        /// </summary>
        private static void AddSaleReturnCustomerPendingDelta(
            SQLiteConnection connection,
            int customerId,
            decimal delta)
        {
            if (customerId == 1 || delta == 0m)
            {
                return;
            }

            LocalCustomerBalance? balance =
                connection.Find<LocalCustomerBalance>(customerId);

            if (balance is null)
            {
                connection.Insert(
                    new LocalCustomerBalance
                    {
                        CustomerId = customerId,
                        ServerBalance = 0m,
                        PendingDelta = delta,
                        LastSyncedAtUtc = DateTime.UtcNow
                    });
                return;
            }

            balance.PendingDelta += delta;
            connection.Update(balance);
        }

        /// <summary>
        /// Whitespace-only or null input becomes null; anything else is returned trimmed, so
        /// callers can chain `??` fallbacks.
        /// </summary>
        private static string? CleanOptional(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value.Trim();
        }
    }
}
