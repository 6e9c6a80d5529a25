/*
 * Adds a customer from the point-of-sale screen in two steps. It first saves through the shared
 * local customer service, tagged "POS", then reads the stored local row back by the server id that
 * the save returned. A failure at either step gives an unsuccessful result with a message. Only a
 * fully loaded row yields success.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Customer;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Services.Customer;

namespace Mirelin.Maui.Services.Pos;

public sealed class PosCustomerService
{
    private readonly CustomerLocalService _customerLocalService;
    private readonly LocalDatabase _localDatabase;

    public PosCustomerService(
        CustomerLocalService customerLocalService,
        LocalDatabase localDatabase)
    {
        _customerLocalService = customerLocalService;
        _localDatabase = localDatabase;
    }

    public async Task<PosCustomerCreateResult> CreateAsync(
        PosCustomerCreateModel model,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before the save starts.
        cancellationToken.ThrowIfCancellationRequested();

        CustomerSaveResult saveResult =
            await _customerLocalService.SaveAsync(
                new CustomerEditModel
                {
                    Name = model.Name,
                    PhoneNumber = model.PhoneNumber,
                    Email = model.Email,
                },
                "POS");

        if (!saveResult.Success)
        {
            // The save's own message is passed on unchanged.
            return Fail(saveResult.Message);
        }

        var database = await _localDatabase.GetConnectionAsync();

        // Rows flagged IsDeletedLocally are skipped, so only a live copy matching the server id
        // counts as found.
        LocalCustomer? customer =
            await database.Table<LocalCustomer>()
                .Where(x =>
                    x.ServerId == saveResult.ServerId
                    && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

        if (customer is null)
        {
            // This is reached only after a successful save, so the customer may already be stored
            // even though the result reports failure.
            return Fail("Customer was saved but could not be loaded locally.");
        }

        return new PosCustomerCreateResult
        {
            Success = true,
            Message = "Customer added successfully.",
            Customer = customer,
        };
    }

    /// <summary>
    /// Customer is left unset on failure.
    /// </summary>
    private static PosCustomerCreateResult Fail(string message)
    {
        return new PosCustomerCreateResult
        {
            Success = false,
            Message = message,
        };
    }
}
