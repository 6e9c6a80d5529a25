/*
 * Stores a delivery note in "DeliveryNotes" under a client-generated LocalId, with a nullable,
 * indexed ServerId so a note can exist without a server id, and indexes on CustomerId and
 * IsDeletedLocally for filtering.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("DeliveryNotes")]
public sealed class LocalDeliveryNote
{
    /// <summary>
    /// Each new instance gets a fresh Guid formatted with "N", 32 hexadecimal digits and no
    /// hyphens, so a note has a unique key before any server id exists.
    /// </summary>
    [PrimaryKey]
    public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

    [Indexed]
    public int? ServerId { get; set; }

    [Indexed]
    public int CustomerId { get; set; }

    public decimal DeliveryCharge { get; set; }

    public decimal AdditionalCharges { get; set; }

    public decimal HandlingCost { get; set; }

    public decimal TotalAmount { get; set; }

    public DateTime? ExpectedDeliveryDate { get; set; }

    public string DeliveryStatus { get; set; } = "Pending";

    public string? PaymentMethod { get; set; }

    public string DeliveryLocation { get; set; } = string.Empty;

    public string? RiderName { get; set; }

    public string? RiderLicenseNumber { get; set; }

    public string? Remarks { get; set; }

    public DateTime CreatedDate { get; set; }

    public DateTime? LastUpdatedDate { get; set; }

    public string? CreatedbyUserId { get; set; }

    public string? CreatedbyName { get; set; }

    [Indexed]
    public bool IsDeletedLocally { get; set; }

    public long LastChangedTicks { get; set; }
}
