using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mirelin.Maui.Models.Expense;

/// <summary>
/// Source-generated JSON metadata for the expense push, with web defaults (camelCase names,
/// case-insensitive reading).
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(ExpensePushRequest))]
[JsonSerializable(typeof(ExpenseDeleteRequest))]
[JsonSerializable(typeof(ExpensePushResponse))]
public sealed partial class ExpenseApiJsonContext : JsonSerializerContext
{
}
