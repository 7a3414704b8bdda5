using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>Marks one bank journal line as cleared on the bank statement.</summary>
public class BankClearing : BaseEntity
{
    public int JournalEntryLineId { get; set; }
    public DateTime ClearedOn { get; set; }
    public string? StatementRef { get; set; }
}
