/*
 * Entity for one receipt or payment voucher against a single account, with its amount, payment
 * mode and optional links.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A cash or bank receipt / payment voucher against one account.</summary>
public class AccountVoucher : BaseEntity
{
    /// <summary>
    /// Starts as an empty string, so a new voucher never holds a null number before one is
    /// assigned.
    /// </summary>
    public string VoucherNo { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public AccountVoucherDirection Direction { get; set; }
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public decimal Amount { get; set; }
    public PaymentMode PaymentMode { get; set; }
    public int? MoneyAccountId { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public int? TerminalId { get; set; }
}
