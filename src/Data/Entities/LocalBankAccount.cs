/*
 * Maps a bank account row to the SQLite table "BankAccounts" through sqlite-net attributes, keyed
 * by the server's id, and builds a display label from its stored columns.
 */
using SQLite;

namespace Mirelin.Maui.Data.Entities;

[Table("BankAccounts")]
public sealed class LocalBankAccount
{
    [PrimaryKey]
    public int ServerId { get; set; }

    [Indexed]
    public string Name { get; set; } = string.Empty;
    
    [Indexed]
    public string AccountNumber { get; set; } = string.Empty;
    
    public string AccountHolderName { get; set; } = string.Empty;
    public string? BranchName { get; set; }
    
    public int CurrencyId { get; set; }
    
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? CreatedbyUserId { get; set; }

    /// <summary>
    /// Marked [Ignore], so the label is computed on each read and never stored; e.g. Name "Main",
    /// AccountNumber "123", BranchName "North" gives "Main - 123 (North)", while a null, empty or
    /// whitespace branch drops the parentheses.
    /// </summary>
    [Ignore]
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(BranchName))
            {
                return $"{Name} - {AccountNumber} ({BranchName})";
            }
            return $"{Name} - {AccountNumber}";
        }
    }
}
