/*
 * Loads everything the delivery note print page needs from local storage by the note's LocalId:
 * the note, its customer, its detail lines and the default setting. It returns null when the id is
 * blank or no non-deleted note matches.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Services.DeliveryNote;

/// <summary>
/// Offline-first reader for the Delivery Note print page.
/// Reads only local database rows, including Default Setting, so printing works
/// without internet.
/// </summary>
public sealed class DeliveryNotePrintLocalService
{
    private readonly LocalDatabase _localDatabase;
    private readonly DefaultSettingLocalService _defaultSettingLocalService;

    public DeliveryNotePrintLocalService(
        LocalDatabase localDatabase,
        DefaultSettingLocalService defaultSettingLocalService)
    {
        _localDatabase = localDatabase;
        _defaultSettingLocalService = defaultSettingLocalService;
    }

    public async Task<DeliveryNotePrintViewModel?> GetAsync(
        string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return null;
        }

        var db = await _localDatabase.GetConnectionAsync();

        var deliveryNote = await db
            .Table<LocalDeliveryNote>()
            .Where(x =>
                x.LocalId == localId &&
                !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (deliveryNote is null)
        {
            return null;
        }

        // The customer may be missing locally, and the print fields then fall back to "Customer #"
        // plus the id and empty phone and email.
        var customer = await db
            .Table<LocalCustomer>()
            .Where(x =>
                x.ServerId == deliveryNote.CustomerId)
            .FirstOrDefaultAsync();

        // Ordering by rowid keeps the lines in the order they were inserted.
        var details = await db.QueryAsync<LocalDeliveryNoteDetail>(
            """
            SELECT *
            FROM DeliveryNoteDetails
            WHERE DeliveryNoteLocalId = ?
            ORDER BY rowid
            """,
            deliveryNote.LocalId);

        var defaultSetting =
            await _defaultSettingLocalService.GetAsync();

        return new DeliveryNotePrintViewModel
        {
            DeliveryNote = deliveryNote,
            CustomerName = customer?.Name
                ?? $"Customer #{deliveryNote.CustomerId}",
            CustomerPhone = customer?.PhoneNumber
                ?? string.Empty,
            CustomerEmail = customer?.Email
                ?? string.Empty,
            DefaultSetting = defaultSetting,
            Details = details.Select(x => new DeliveryNotePrintLineItem
            {
                ItemName = x.ItemName,
                SerialNo = x.SerialNo,
                UnitPrice = x.UnitPrice,
                Quantity = x.Quantity,
                Discount = x.Discount,
                Tax = x.Tax,
                Subtotal = x.Subtotal
            }).ToList()
        };
    }
}
