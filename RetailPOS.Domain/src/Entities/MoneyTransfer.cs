/*
 * Holds one money transfer between two accounts: its number, date, kind and amount, the journal
 * entry linked to it, and a void flag with its reason.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A movement of money between two cash / bank accounts, posted as one journal entry.</summary>
public class MoneyTransfer : BaseEntity
{
    public string TransferNo { get; set; } = string.Empty;
    public DateTime TransferDate { get; set; }
    public MoneyTransferKind Kind { get; set; }
    /// <summary>
    /// The source and the destination each pair an id with an optional navigation to the same
    /// Account type; nothing here stops the two ids from being equal.
    /// </summary>
    public int FromAccountId { get; set; }
    public Account? FromAccount { get; set; }
    public int ToAccountId { get; set; }
    public Account? ToAccount { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public int? JournalEntryId { get; set; }
    public JournalEntry? JournalEntry { get; set; }
    public bool IsVoided { get; set; }
    public string? VoidReason { get; set; }
}
