using System.Text.Json;
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Domain.Security;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

public class AuthService : IAuthService
{
    private const int MaxFailedAttempts = 5;
    private const string VendorUsername = "superadmin@lorbevel.com";
    private const int VendorUserId = -1;
    private const string VendorRoleName = "System Developer";
    public const string TechnicianUsername = "owner";

    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    // The vendor (software-supplier) accounts. Verification lives in
    // RetailPOS.Domain.Security.VendorUnlock.
    //
    // A build keeps only the account of its own brand (VendorAccounts).
    private static readonly VendorAccount[] AllVendorAccounts =
    [
        new("superadmin@lorbevel.com", "QuadeLia (Vendor)"),
        new("quadelia",             "QuadeLia (Vendor)"),
    ];

    // The active build's brand, set once at process start by the host before the first
    // login. One process = one brand, so a process-wide value is the right shape: every
    // AuthService instance sees it.
    internal static string BrandId = "Arabian";

    public static string VendorUsernameForBrand(string brandId) =>
        string.Equals(brandId, "Arabian", StringComparison.OrdinalIgnoreCase)
            ? "quadelia"
            : VendorUsername;

    /// <summary>
    /// Recomputed on every access, so it holds only the one account whose username matches the
    /// current brand's vendor username. Accounts of other brands never log in as vendor here.
    /// </summary>
    private static VendorAccount[] VendorAccounts => [.. AllVendorAccounts
        .Where(v => string.Equals(v.Username, VendorUsernameForBrand(BrandId), StringComparison.OrdinalIgnoreCase))];

    public static bool IsVendorUsername(string? username) =>
        VendorAccounts.Any(v => string.Equals(username?.Trim(), v.Username, StringComparison.OrdinalIgnoreCase));

    // Offline vendor-unlock shared secret, kept out of source control and supplied by the
    // host at startup. Null ⇒ only the offline path refuses; online unlock is unaffected.
    public static Func<byte[]?> OfflineSecretProvider = () => null;

    // ---- Online unlock: public verifier + per-instance, single-use challenge ----
    // The PUBLIC key verifies only; the signing key is not part of the binary.
    // Vendor-unlock failures follow the same lockout rule as normal logins (5 → 15-min lock).
    internal static string SupportPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzVum/yy9bQT3TgPFr/WDbvP/1VU11uoVasYn8C7hiPqQl1FJi0WQR6beL2GjqTS3wK+vxUMajRw5sW0fXFZybA==";
    private static readonly object ChallengeLock = new();
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(30);
    private static string? _challenge;
    private static DateTime _challengeIssuedUtc;
    // Vendor unlock does not sign in a USER row: a verified vendor login keeps this
    // process-lifetime SESSION credential instead. The technician-only admin commands accept it
    // in place of a password (IsTechnicianAsync). null = no session
    // (never logged in, or the process restarted).
    private static byte[]? _vendorSessionCodeHash;
    // ---- Vendor lockout ----
    private static readonly object VendorLock = new();
    private static readonly Dictionary<string, (int count, DateTime lockoutUntil)> VendorLockouts = new(StringComparer.OrdinalIgnoreCase);

    public static string SupportPublicKeyForClient => SupportPublicKey;

    public static string CurrentVendorChallenge
    {
        get { lock (ChallengeLock)
        {
            // A challenge lives 30 minutes from issue. One issued at 10:00 and read at 10:31 is
            // replaced, so a code computed for the old value no longer verifies.
            if (_challenge is null || DateTime.UtcNow - _challengeIssuedUtc > ChallengeLifetime)
            {
                _challenge = VendorUnlock.NewChallenge();
                _challengeIssuedUtc = DateTime.UtcNow;
            }
            return _challenge;
        } }
    }
    /// <summary>
    /// The next CurrentVendorChallenge read then issues a fresh challenge.
    /// </summary>
    private static void RenewVendorChallenge() { lock (ChallengeLock) _challenge = null; }   // single-use

    private readonly RetailPosDbContext _db;

    public AuthService(RetailPosDbContext db) { _db = db; }

    public async Task<LoginResponseDto> LoginAsync(LoginRequestDto request, CancellationToken ct = default)
    {
        var vendor = VendorAccounts.FirstOrDefault(v => string.Equals(request.Username?.Trim(), v.Username,
            StringComparison.OrdinalIgnoreCase));
        if (vendor is null)            // a DATABASE user
            return await LoginAgainstDatabaseAsync(request, ct);

        lock (VendorLock)
        {
            if (VendorLockouts.TryGetValue(vendor.Username, out var entry) && entry.lockoutUntil > DateTime.UtcNow)
            {
                // Rounded up: 14.2 minutes left shows as 15.
                var minutesLeft = Math.Ceiling((entry.lockoutUntil - DateTime.UtcNow).TotalMinutes);
                return new LoginResponseDto(false, $"Too many failed attempts. Try again in {minutesLeft} minute(s).", null, null, null, null);
            }
        }

        // Read once so both the signed and the offline check verify against the same challenge.
        string challenge = CurrentVendorChallenge;
        bool valid = VendorUnlock.Verify(challenge, vendor.Username, request.Password, SupportPublicKey)
                  || VendorUnlock.VerifyOffline(SafeOfflineSecret(), challenge, vendor.Username, request.Password);

        if (valid)
        {
            // The session hash is stored before the challenge is renewed. After renewal the same
            // code cannot log in again, but it still works as the session credential in
            // IsTechnicianAsync. Each successful vendor login replaces it.
            _vendorSessionCodeHash = HashCode(request.Password);   // session proof, held in memory only
            RenewVendorChallenge();
        }
        // Success clears both the count and the lock. The fifth straight failure sets a 15-minute
        // lock and resets the count to 0, so five more failures are needed after it expires.
        lock (VendorLock)
        {
            var entry = VendorLockouts.GetValueOrDefault(vendor.Username);
            if (valid)
                entry = (0, default);
            else if (++entry.count >= MaxFailedAttempts)
                entry = (0, DateTime.UtcNow.Add(LockoutDuration));
            VendorLockouts[vendor.Username] = entry;
        }
        // Both outcomes are recorded; an audit write failure is swallowed inside.
        await TryAuditVendorLoginAsync(vendor.Username, valid, ct);
        return valid
            ? new LoginResponseDto(true, null, VendorUserId, vendor.DisplayName, VendorRoleName,
                                   Guid.NewGuid().ToString("N"), null, IsTechnician: true, IsVendorSuperAdmin: true,
                                   IsPrimaryVendor: string.Equals(vendor.Username, VendorUsername,
                                       StringComparison.OrdinalIgnoreCase))
            // Same message as for any user, so a vendor username can't be confirmed.
            : new LoginResponseDto(false, "Invalid username or password.", null, null, null, null);
    }

    /// <summary>
    /// A throwing provider is treated like no secret, so the offline check gets null instead of
    /// failing the login.
    /// </summary>
    private static byte[]? SafeOfflineSecret() { try { return OfflineSecretProvider(); } catch { return null; } }

    private async Task TryAuditVendorLoginAsync(string username, bool success, CancellationToken ct)
    {
        try
        {
            _db.AuditLogEntries.Add(new AuditLogEntry
            {
                UserId = null, Module = "Security", Action = AuditAction.Create,
                RecordType = success ? "VendorLogin" : "VendorLoginFailed", RecordId = 0,
                IpAddress = Environment.MachineName,
                NewValuesJson = "{\"user\":\"vendor\",\"login\":" + JsonSerializer.Serialize(username) + ",\"success\":" + (success ? "true" : "false") + "}",
                Timestamp = DateTime.UtcNow,
            });
            await _db.SaveChangesAsync(ct);
        }
        catch { /* the audit row must never fail the login it records */ }
    }

    private async Task<LoginResponseDto> LoginAgainstDatabaseAsync(LoginRequestDto request, CancellationToken ct)
    {
        // Inactive or unknown usernames find no row and get the same invalid-credentials reply,
        // with no counter to raise.
        var user = await _db.Users.Include(u => u.Role)
            .FirstOrDefaultAsync(u => u.Username == request.Username && u.IsActive, ct);

        // The lock is checked before the password, so even the right password is refused while
        // locked, and those attempts add no failures.
        if (user?.LockoutEndUtc is { } lockEnd && lockEnd > DateTime.UtcNow)
        {
            var minutesLeft = Math.Ceiling((lockEnd - DateTime.UtcNow).TotalMinutes);
            return new LoginResponseDto(false, $"Too many failed attempts. Try again in {minutesLeft} minute(s).", null, null, null, null);
        }

        if (user is null || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            // user == null → still report invalid without revealing username existence.
            if (user is not null)
            {
                // The fifth consecutive failure locks for 15 minutes and restarts the count at 0.
                user.FailedLoginAttempts++;
                if (user.FailedLoginAttempts >= MaxFailedAttempts)
                {
                    user.LockoutEndUtc = DateTime.UtcNow.Add(LockoutDuration);
                    user.FailedLoginAttempts = 0;
                }
                await _db.SaveChangesAsync(ct);
            }
            return new LoginResponseDto(false, "Invalid username or password.", null, null, null, null);
        }

        // A success clears any earlier failures and lock.
        user.FailedLoginAttempts = 0;
        user.LockoutEndUtc = null;
        user.LastLoginAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        // Null when this user has no open shift on this terminal.
        var shiftId = await _db.ShiftSessions
            .Where(s => s.TerminalId == request.TerminalId && s.UserId == user.Id && s.Status == ShiftStatus.Open)
            .Select(s => (int?)s.Id)
            .FirstOrDefaultAsync(ct);

        var deviceToken = Guid.NewGuid().ToString("N");

        // Flags the two privileged accounts still on their shipped passwords. The password
        // comparison is case-sensitive.
        bool defaultTechPw = (string.Equals(request.Username, TechnicianUsername, StringComparison.OrdinalIgnoreCase) && request.Password == "Owner@123")
                          || (string.Equals(request.Username, "manager", StringComparison.OrdinalIgnoreCase) && request.Password == "Manager@123");

        return new LoginResponseDto(true, null,
            user.Id,
            user.FullName,
            user.Role?.Name,
            deviceToken,
            shiftId,
            UsingDefaultCredentials: defaultTechPw,   // privileged/technician account on its SHIPPED (default) code
            IsTechnician: IsTechnicianUsername(user.Username));
    }

    // The TECHNICIAN — "owner" is the fixed, documented username of the one
    // account class the system has for technical intervention. These commands
    // take a TECHNICIAN's own password and never a supervisor PIN.
    //
    // Matching is case-insensitive ("Owner" == "owner") and otherwise exact.
    public static bool IsTechnicianUsername(string? username) =>
        string.Equals(username, TechnicianUsername, StringComparison.OrdinalIgnoreCase);

    // Is this credential the technician's own password — proven the only two ways it exists: the
    // DATABASE account's hash, or the VENDOR'S hash kept at vendor unlock this process-lifetime.
    internal static async Task<bool> IsTechnicianAsync(RetailPosDbContext db, int userId, string? password, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(password)) return false;          // no credential, no proof
        if (userId == VendorUserId)
        {
            byte[]? held = _vendorSessionCodeHash;
            // Null after a restart or before any vendor login, so the vendor id proves nothing
            // then. FixedTimeEquals takes the same time wherever the bytes differ.
            return held is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(held, HashCode(password));
        }
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId && u.IsActive, ct);
        // Only the technician account qualifies; any other user fails even with its correct
        // password.
        if (user is null || !IsTechnicianUsername(user.Username) || string.IsNullOrEmpty(user.PasswordHash)) return false;
        // Verify throws on a malformed stored hash, which counts as no proof.
        try { return BCrypt.Net.BCrypt.Verify(password, user.PasswordHash); }
        catch { return false; }
    }

    /// <summary>
    /// Whitespace is removed before hashing, so "AB CD" and "ABCD" give the same hash.
    /// </summary>
    private static byte[] HashCode(string code) =>
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray())));

    private sealed record VendorAccount(string Username, string DisplayName);
}
