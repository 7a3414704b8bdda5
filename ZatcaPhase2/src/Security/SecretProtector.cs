using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZatcaPhase2.Security;

public sealed class SecretUnreadableException : InvalidOperationException
{
    public SecretUnreadableException(string what)
        : base($"The saved {what} cannot be read on this PC (it was saved on another computer or the Windows protection data changed). Re-enter it in Settings, or for ZATCA run onboarding again.") { }
}

/// <summary>
/// Secret encryption + folder ACL for the ZATCA directory.
///
/// At-rest format (self-describing prefix):
///   <c>dpapi:...</c> — DPAPI LocalMachine, readable only on the same machine
///   <c>zk1:...</c>   — portable AES-256-GCM
///   no prefix        — legacy plaintext, returned as-is
/// </summary>
public static class SecretProtector
{
    public const string Prefix = "dpapi:";
    public const string PortablePrefix = "zk1:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("REPLACE_WITH_DPAPI_ENTROPY");
    // Portable key: not bound to the OS user or to the machine.
    private static readonly byte[] _portableKey = SHA256.HashData(Encoding.UTF8.GetBytes(
        "REPLACE_WITH_PORTABLE_KEY_MATERIAL"));

    public static bool IsProtected(string value)
        => value != null && (value.StartsWith(Prefix, StringComparison.Ordinal)
            || value.StartsWith(PortablePrefix, StringComparison.Ordinal));

    public static bool IsMachineBound(string value)
        => value != null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Encrypt a secret for at-rest storage. Idempotent (already-<c>dpapi:</c>d or <c>zk1:</c>d strings pass
    /// through unchanged).</summary>
    public static string Protect(string plain)
    {
        // Null becomes "", and values that are already prefixed are not encrypted a second time.
        if (string.IsNullOrEmpty(plain) || IsProtected(plain))
            return plain ?? "";
        // Off Windows the value stays unprefixed, so Unprotect hands it back unchanged.
        if (!OperatingSystem.IsWindows())
            return plain; // dev/test fallback on other OSes
        byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(data);
    }

    /// <summary>Portable AES-256-GCM at-rest: <c>zk1:</c> + base64(nonce[12] · tag[16] · cipher).
    /// No per-user/per-machine binding.</summary>
    public static string ProtectPortable(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        if (plain.StartsWith(PortablePrefix, StringComparison.Ordinal)) return plain;
        // A dpapi: value is refused rather than wrapped, since wrapping would keep it bound to
        // this machine inside a portable envelope.
        if (IsMachineBound(plain))
            throw new ArgumentException("Unprotect a DPAPI value before protecting it portably.", nameof(plain));
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
        byte[] cipher = new byte[plainBytes.Length];
        byte[] tag = new byte[16];
        using (var aes = new AesGcm(_portableKey, 16))
            aes.Encrypt(nonce, plainBytes, cipher, tag);
        // The order nonce, tag, cipher must match the slicing in Unprotect, or every stored value
        // fails its tag check.
        return PortablePrefix + Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    /// <summary>Decrypt a stored value. Non-prefixed values are returned as-is (legacy plaintext).
    /// Throws <see cref="SecretUnreadableException"/> when a prefixed value cannot be decrypted on this machine.</summary>
    public static string Unprotect(string stored, string what = "secret")
    {
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            if (stored.StartsWith(PortablePrefix, StringComparison.Ordinal))
            {
                byte[] buf = Convert.FromBase64String(stored[PortablePrefix.Length..]);
                // 28 bytes is the minimum, and it is exactly what an empty plaintext produces.
                if (buf.Length < 12 + 16) throw new CryptographicException("Too short.");
                // The buffer is laid out as nonce[0..12], tag[12..28] and cipher[28..]. A 10-byte
                // secret gives a 38-byte buffer and 52 base64 characters.
                byte[] plain = new byte[buf.Length - 28];
                using (var aes = new AesGcm(_portableKey, 16))
                    aes.Decrypt(buf.AsSpan(0, 12), buf.AsSpan(28), buf.AsSpan(12, 16), plain);
                return Encoding.UTF8.GetString(plain);
            }
            if (stored.StartsWith(Prefix, StringComparison.Ordinal))
            {
                if (!OperatingSystem.IsWindows()) throw new CryptographicException("DPAPI is only available on Windows.");
                var data = Convert.FromBase64String(stored[Prefix.Length..]);
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine));
            }
            // Any unprefixed string counts as legacy plaintext, even one that looks like base64.
            return stored;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // Bad base64, a failed GCM tag and DPAPI data from another machine all surface as this
            // one exception. Other exception types propagate unchanged.
            throw new SecretUnreadableException(what);
        }
    }

    /// <summary>Best-effort ACL lockdown of the ZATCA directory: protected DACL (no
    /// inheritance) granting FullControl to Administrators, SYSTEM, and the
    /// current user only. Failures are swallowed — the store still works without
    /// ACL hardening (it is not a security boundary, merely defense in depth).</summary>
    public static void RestrictFolder(string directory)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            var dirInfo = new DirectoryInfo(directory);
            DirectorySecurity ds = dirInfo.GetAccessControl();
            // Turning off inheritance without preserving it drops the inherited entries. The loop
            // below then removes only the explicit ones.
            ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (FileSystemAccessRule r in ds.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                ds.RemoveAccessRule(r);
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            AddSid(ds, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), inherit);
            AddSid(ds, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), inherit);
            SecurityIdentifier? user = WindowsIdentity.GetCurrent().User;
            // If no user SID is available, only Administrators and SYSTEM are granted access.
            if (user != null) AddSid(ds, user, inherit);
            dirInfo.SetAccessControl(ds);
        }
        catch { /* non-fatal */ }
    }

    private static void AddSid(DirectorySecurity ds, SecurityIdentifier sid, InheritanceFlags inherit)
        => ds.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
}
