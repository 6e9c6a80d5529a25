/*
 * Result types for saving and deleting units, each built through static Ok and Fail factories.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Unit
{
    public sealed class UnitSaveResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public int ServerId { get; init; }

        /// <summary>
        /// Only Ok sets ServerId, and a failed save leaves it at 0 with the reason in Message.
        /// </summary>
        public static UnitSaveResult Ok(int serverId) => new() { Success = true, ServerId = serverId };
        public static UnitSaveResult Fail(string message) => new() { Success = false, Message = message };
    }

    public sealed class UnitDeleteResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;

        /// <summary>
        /// Ok carries no message, and Fail carries only the message.
        /// </summary>
        public static UnitDeleteResult Ok() => new() { Success = true };
        public static UnitDeleteResult Fail(string message) => new() { Success = false, Message = message };
    }
}
