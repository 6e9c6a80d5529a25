/*
 * List view of a warehouse, with the same pending-create rule and address line as the store list
 * item.
 */
namespace Mirelin.Maui.Models.Location;

public sealed class WarehouseListItem
{
    public int ServerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? ZipCode { get; set; }

    public string? AddedByName { get; set; }
    public DateTime AddedDateTime { get; set; }

    /// <summary>
    /// Only negative ids count as pending creation; for example, -1 gives true and 7 gives false.
    /// </summary>
    public bool IsPendingCreate => ServerId < 0;

    public string LocationText
    {
        get
        {
            // Null or whitespace parts are skipped before joining. For example, Country null, City
            // " Lyon " and ZipCode "" gives "Lyon"; with nothing left the result is "-".
            var parts = new[] { Country, City, ZipCode }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!.Trim())
                .ToArray();

            return parts.Length == 0 ? "-" : string.Join(", ", parts);
        }
    }
}
