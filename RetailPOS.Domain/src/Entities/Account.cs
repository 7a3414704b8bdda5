/*
 * Describes a ledger account by code, name and type; new accounts start active.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class Account : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    /// <summary>
    /// Null marks an account with no parent.
    /// </summary>
    public int? ParentAccountId { get; set; }
    public Account? ParentAccount { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool IsActive { get; set; } = true;
}
