/*
 * Entity for one post-dated cheque received or given, with the party, bank, due date, amount and
 * status.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A post-dated cheque received from a customer ("In") or given to a supplier ("Out").</summary>
public class ChequeRecord : BaseEntity
{
    /// <summary>
    /// Plain text rather than an enum, and empty until set; the class summary gives "In" and "Out"
    /// as its values.
    /// </summary>
    public string Direction { get; set; } = string.Empty;
    public int? CustomerPaymentId { get; set; }
    public int? SupplierPaymentId { get; set; }
    public int PartyId { get; set; }
    /// <summary>
    /// The party's name is stored as text next to PartyId.
    /// </summary>
    public string PartyName { get; set; } = string.Empty;
    public string? ChequeNo { get; set; }
    public string? BankName { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public int? MoneyAccountId { get; set; }
    public ChequeStatus Status { get; set; }
    public DateTime? StatusDate { get; set; }
    /// <summary>
    /// Nullable; holds a voucher number only once one is recorded against a bounce.
    /// </summary>
    public string? BounceVoucherNo { get; set; }
    public string? Notes { get; set; }
}
