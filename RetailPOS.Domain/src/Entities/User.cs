/*
 * Holds a sign-in account: username, password hash, role, active flag, and the counters and
 * timestamps kept for failed logins and lockout.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class User : BaseEntity
{
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    /// <summary>
    /// A new user starts active unless the creator sets otherwise.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public DateTime? LastLoginAt { get; set; }
    public int FailedLoginAttempts { get; set; }
    public DateTime? LockoutEndUtc { get; set; }
    /// <summary>BCrypt hash of the short pad PIN; null when none is set.</summary>
    public string? QuickPinHash { get; set; }
}
