/*
 * Authenticates logins in two paths. Vendor accounts are held in code, and their lockout state
 * lives in a static in-memory dictionary. Any other username is checked against database users,
 * whose failed-attempt count and lockout end are stored on the user row. Both paths lock an
 * account for 15 minutes after 5 failures and give the same message for a wrong password. A
 * successful login returns a new random session token plus flags for vendor, technician and listed
 * default credentials. IsTechnicianAsync separately rechecks a password for the Support & Recovery
 * tools.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class AuthService : IAuthService
{
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private const int MaxFailedAttempts = 5;

    /// <summary>Fixed vendor username that is flagged as the primary vendor login.</summary>
    private const string VendorUsername = "superadmin@lorbevel.com";
    /// <summary>
    /// IsTechnicianAsync uses this id to recognise a vendor session.
    /// </summary>
    private const int VendorUserId = -1;
    private const string VendorRoleName = "System Developer";

    /// <summary>Whitelisted vendor logins. They are not stored in the database.</summary>
    private static readonly VendorAccount[] VendorAccounts =
    {
        new("superadmin@lorbevel.com", "<VENDOR_PASSWORD_HASH_1>", "QuadeLia (Vendor)"),
        new("quadelia", "<VENDOR_PASSWORD_HASH_2>", "QuadeLia (Vendor)"),
    };

    private sealed record VendorAccount(string Username, string PasswordHash, string DisplayName);

    // In-memory lockout for the vendor logins (no table). Resets on app restart.
    private static readonly object VendorLock = new();
    /// <summary>
    /// Keyed by vendor username, ignoring case, and shared by every AuthService instance. The value
    /// holds the current failure count and the lock end in UTC.
    /// </summary>
    private static readonly Dictionary<string, (int Fails, DateTime LockedUntilUtc)> VendorLockouts
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The fixed login username that unlocks the Support &amp; Recovery tools.
    /// The flag is derived from the username, not from the role.</summary>
    public const string TechnicianUsername = "owner";

    private readonly RetailPosDbContext _db;

    public AuthService(RetailPosDbContext db)
    {
        _db = db;
    }

    public async Task<LoginResponseDto> LoginAsync(LoginRequestDto request, CancellationToken ct = default)
    {
        // Vendor logins are checked first, before any database user lookup.
        var vendor = VendorAccounts.FirstOrDefault(v => string.Equals(request.Username?.Trim(), v.Username, StringComparison.OrdinalIgnoreCase));
        if (vendor is not null)
        {
            var loginFailed = new LoginResponseDto(false, "Invalid username or password.");
            // The lockout is checked before the BCrypt verify, so a locked vendor account gets no
            // password check. The lock is not held during the slow hash.
            lock (VendorLock)
            {
                // The remaining time is rounded up: 14.2 minutes left is shown as 15.
                if (VendorLockouts.TryGetValue(vendor.Username, out var locked) && locked.LockedUntilUtc > DateTime.UtcNow)
                    return new LoginResponseDto(false, $"Too many failed attempts. Try again in {Math.Ceiling((locked.LockedUntilUtc - DateTime.UtcNow).TotalMinutes)} minute(s).");
            }

            var vendorOk = BCrypt.Net.BCrypt.Verify(request.Password ?? "", vendor.PasswordHash);
            lock (VendorLock)
            {
                // A first attempt starts from the default state (0, MinValue). Success clears the
                // state. The fifth failure stores (0, now + 15 minutes), so once the lock ends
                // there are five fresh attempts.
                var state = VendorLockouts.GetValueOrDefault(vendor.Username);
                if (vendorOk) state = (0, DateTime.MinValue);
                else if (++state.Fails >= MaxFailedAttempts)
                    state = (0, DateTime.UtcNow.Add(LockoutDuration)); // reset the counter while the lockout runs
                VendorLockouts[vendor.Username] = state;
            }
            // Runs after the lock is released. Failures in the audit are swallowed.
            await TryAuditVendorLoginAsync(vendor.Username, vendorOk, ct);

            // Vendor sessions have no shift, and only the primary vendor username sets the last
            // flag.
            return vendorOk
                ? new LoginResponseDto(true, null, VendorUserId, vendor.DisplayName, VendorRoleName, Guid.NewGuid().ToString("N"),
                    null, false, true, true, string.Equals(vendor.Username, VendorUsername, StringComparison.OrdinalIgnoreCase))
                : loginFailed;
        }

        return await LoginAgainstDatabaseAsync(request, ct);
    }

    /// <summary>
    /// Any exception from adding or saving the audit entry is caught and ignored, including
    /// cancellation.
    /// </summary>
    private async Task TryAuditVendorLoginAsync(string username, bool success, CancellationToken ct)
    {
        try
        {
            _db.AuditLogEntries.Add(new Domain.Entities.AuditLogEntry
            {
                UserId        = null,
                Module        = "Security",
                Action        = AuditAction.Create,
                RecordType    = success ? "VendorLogin" : "VendorLoginFailed",
                RecordId      = 0,
                IpAddress     = Environment.MachineName,
                NewValuesJson = "{\"user\":\"vendor\",\"login\":" + JsonSerializer.Serialize(username)
                                + ",\"success\":" + (success ? "true" : "false") + "}",
                Timestamp     = DateTime.UtcNow,
            });
            await _db.SaveChangesAsync(ct);
        }
        catch { /* audit logging must not break login */ }
    }

    private async Task<LoginResponseDto> LoginAgainstDatabaseAsync(LoginRequestDto request, CancellationToken ct)
    {
        // The username is matched as given, with no trimming. Inactive users are not found, so
        // they get the generic message and their counter is not changed.
        var user = await _db.Users
            .Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == request.Username && u.IsActive, ct);

        // The lockout is checked before the password. An expired lockout is ignored here and is
        // only cleared on the next successful login.
        if (user?.LockoutEndUtc is { } lockoutEnd && lockoutEnd > DateTime.UtcNow)
        {
            var minutes = Math.Ceiling((lockoutEnd - DateTime.UtcNow).TotalMinutes);
            return new LoginResponseDto(false, $"Too many failed attempts. Try again in {minutes} minute(s).");
        }

        // Unknown users and wrong passwords get the same message. Only existing active users have
        // their failures counted.
        if (user is null || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            if (user is not null)
            {
                user.FailedLoginAttempts++;
                // The fifth failure starts the lockout and resets the counter to 0.
                if (user.FailedLoginAttempts >= MaxFailedAttempts)
                {
                    user.LockoutEndUtc = DateTime.UtcNow.Add(LockoutDuration);
                    user.FailedLoginAttempts = 0;
                }

                await _db.SaveChangesAsync(ct);
            }

            return new LoginResponseDto(false, "Invalid username or password.");
        }

        // The reset and last-login stamp are saved before the shift lookup.
        user.FailedLoginAttempts = 0;
        user.LockoutEndUtc = null;
        user.LastLoginAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        // Looks for an open shift by this user on this terminal. Casting to int? makes a missing
        // shift null rather than 0.
        var shiftSessionId = await _db.ShiftSessions
            .Where(s => s.TerminalId == request.TerminalId && s.UserId == user.Id && s.Status == ShiftStatus.Open)
            .Select(s => (int?)s.Id)
            .FirstOrDefaultAsync(ct);

        var sessionToken = Guid.NewGuid().ToString("N");
        // True only when the raw request username, ignoring case, and the exact password equal one
        // of the two listed pairs.
        var isDefaultLogin =
            (string.Equals(request.Username, TechnicianUsername, StringComparison.OrdinalIgnoreCase) && request.Password == "Owner@123")
            || (string.Equals(request.Username, "manager", StringComparison.OrdinalIgnoreCase) && request.Password == "Manager@123");
        // The technician flag comes from the stored username, not the role. The positions that
        // vendor logins set to true are false here.
        return new LoginResponseDto(true, null, user.Id, user.FullName, user.Role?.Name, sessionToken, shiftSessionId, isDefaultLogin, false, IsTechnicianUsername(user.Username), false);
    }

    public static bool IsTechnicianUsername(string username) =>
        string.Equals(username, TechnicianUsername, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Verifies the Support &amp; Recovery credential of a caller. A vendor session
    /// is checked against the vendor password hashes; any other caller must be the
    /// active <see cref="TechnicianUsername"/> account and supply its password.
    /// </summary>
    internal static async Task<bool> IsTechnicianAsync(
        RetailPosDbContext db, int userId, string? password, CancellationToken ct)
    {
        // An empty password is rejected before any hash work.
        if (string.IsNullOrEmpty(password))
            return false;

        // A password matching any vendor hash passes, whichever vendor account started the
        // session.
        if (userId == VendorUserId)
            return VendorAccounts.Any(v => BCrypt.Net.BCrypt.Verify(password, v.PasswordHash));

        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId && u.IsActive, ct);
        // The caller must be active, carry the technician username and have a stored hash.
        if (user is null || !IsTechnicianUsername(user.Username) || string.IsNullOrEmpty(user.PasswordHash))
            return false;
        // A BCrypt error, such as a malformed stored hash, counts as a failed check.
        try { return BCrypt.Net.BCrypt.Verify(password, user.PasswordHash); }
        catch { return false; }
    }
}
