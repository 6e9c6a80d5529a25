/*
 * Defines the data shapes for stock transfers. There is a list row for display, an edit model with
 * its lines, a location option for pickers, a save result with Ok and Fail factories, and a
 * pending payload with slimmer lines. Source and destination are each held as a nullable warehouse
 * id and a nullable store id, next to the TransferType string.
 */
namespace Mirelin.Maui.Models.StockTransfer
{
    public sealed class StockTransferListRow
    {
        public string LocalId { get; set; } = "";
        public int? ServerId { get; set; }
        public DateTime TransferDate { get; set; }
        public string TransferType { get; set; } = ""; // warehouse-to-store, warehouse-to-warehouse, store-to-store
        public string FromName { get; set; } = "";
        public string ToName { get; set; } = "";
        public string Status { get; set; } = ""; // Completed, Pending, Deleted
        public string? Note { get; set; }
        public string? AddedByName { get; set; }
        public bool IsPendingSync { get; set; }
    }

    /// <summary>
    /// LocalId and ServerId are nullable, and BaseServerVersion defaults to 0 until it is assigned.
    /// </summary>
    public sealed class StockTransferEditModel
    {
        public string? LocalId { get; set; }
        public int? ServerId { get; set; }
        public long BaseServerVersion { get; set; }
        public DateTime TransferDate { get; set; }
        public DateTime CreatedDate { get; set; }
        public string? AddedByName { get; set; }
        
        public string TransferType { get; set; } = ""; // warehouse-to-store, warehouse-to-warehouse, store-to-store
        public int? FromWarehouseId { get; set; }
        public int? FromStoreId { get; set; }
        public int? ToWarehouseId { get; set; }
        public int? ToStoreId { get; set; }
        
        public string Status { get; set; } = "Completed";
        public string? Note { get; set; }
        
        public List<StockTransferEditLine> Details { get; set; } = new();
    }

    public sealed class StockTransferEditLine
    {
        public int ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public string ProductCode { get; set; } = "";
        public string UnitName { get; set; } = "";
        /// <summary>
        /// Quantity is an int that starts at 1, so a new line already counts one unit.
        /// AvailableStock and UnitCost are decimals.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public decimal AvailableStock { get; set; }
        public decimal UnitCost { get; set; }
        /// <summary>
        /// Recomputed on every read and never stored. The int quantity is promoted to decimal, so
        /// Quantity 3 and UnitCost 2.50 give 7.50.
        /// </summary>
        public decimal Subtotal => Quantity * UnitCost;
    }

    public sealed class StockTransferLocationOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class StockTransferSaveResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public string? LocalId { get; init; }

        public static StockTransferSaveResult Ok(string id) => new() { Success = true, LocalId = id };
        /// <summary>
        /// Fail does not set Success, which stays false by default, and LocalId stays null.
        /// </summary>
        public static StockTransferSaveResult Fail(string error) => new() { ErrorMessage = error };
    }

    /// <summary>
    /// Leaves out Status, CreatedDate and AddedByName from the edit model, and adds DisplayLabel.
    /// </summary>
    public sealed class StockTransferPendingPayload
    {
        public string LocalId { get; set; } = "";
        public string TransferType { get; set; } = "";
        public int? ServerId { get; set; }
        public long BaseServerVersion { get; set; }
        public int? FromWarehouseId { get; set; }
        public int? FromStoreId { get; set; }
        public int? ToWarehouseId { get; set; }
        public int? ToStoreId { get; set; }
        public DateTime TransferDate { get; set; }
        public string? Note { get; set; }
        public List<StockTransferPendingLine> Details { get; set; } = new();
        public string DisplayLabel { get; set; } = "";
    }

    /// <summary>
    /// Keeps only the product id, quantity and unit cost of an edit line, without its name, code,
    /// unit or stock fields.
    /// </summary>
    public sealed class StockTransferPendingLine
    {
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitCost { get; set; }
    }
}
