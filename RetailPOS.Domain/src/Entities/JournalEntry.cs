/*
 * Records one numbered journal voucher with its date, optional description and reference, and its
 * lines.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class JournalEntry : BaseEntity
{
    public VoucherType VoucherType { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNo { get; set; }
    public bool IsManual { get; set; }

    /// <summary>
    /// Starts empty, so lines can be added without a null check.
    /// </summary>
    public ICollection<JournalEntryLine> Lines { get; set; } = new List<JournalEntryLine>();
}
