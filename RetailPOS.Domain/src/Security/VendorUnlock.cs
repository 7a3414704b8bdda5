using System.Security.Cryptography;
using System.Text;

namespace RetailPOS.Domain.Security;

/// <summary>
/// Vendor unlock for a public build.
///
/// <para>
/// The vendor keeps the private key. The customer gets a 12 letter challenge, sends it
/// and a username, and is sent back a short ECDSA signature. The public key shipped with
/// the build cannot be used to make one.
/// </para>
///
/// <para>
/// This is not a perfect lock: anyone who carefully decompiles the assembly can patch
/// this check out. It defeats the person who copies the program on a USB stick.
/// </para>
/// </summary>
public static class VendorUnlock
{
    /// <summary>
    /// Verify checks against this unless another key is passed. It is read with
    /// ImportSubjectPublicKeyInfo, so it must be SubjectPublicKeyInfo in standard Base64.
    /// </summary>
    public const string SupportPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzVum/yy9bQT3TgPFr/WDbvP/1VU11uoVasYn8C7hiPqQl1FJi0WQR6beL2GjqTS3wK+vxUMajRw5sW0fXFZybA==";

    /// <summary>
    /// The 32 characters a challenge is made of. A challenge is 12 of them, so 60 bits,
    /// in hyphenated blocks of four.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static string NewChallenge()
    {
        // 256 byte values split evenly over 32 letters, so b % 32 picks each letter with equal
        // odds. Twelve picks of 5 bits each give the 60 bits.
        var chars = RandomNumberGenerator.GetBytes(12).Select(b => Alphabet[b % Alphabet.Length]).ToArray();
        // The hyphens are only for reading; NormalizeChallenge strips them before anything is
        // signed or compared.
        return $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}";
    }

    /// <summary>
    /// Uppercases and keeps only letters and digits, so "k7pq-2mxr 9tad" becomes "K7PQ2MXR9TAD".
    /// Null reads as empty.
    /// </summary>
    public static string NormalizeChallenge(string challenge) =>
        new((challenge ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Signer and verifier both build the message here. Any change to the prefix, the separators or
    /// the username handling makes every code already issued fail. The username is trimmed and
    /// lowercased, so " Admin" and "admin" share a code.
    /// </summary>
    private static byte[] Message(string challenge, string username) =>
        Encoding.UTF8.GetBytes("TALDEVIA-VENDOR-UNLOCK|1|" +
                               NormalizeChallenge(challenge) + "|" +
                               (username ?? "").Trim().ToLowerInvariant());

    /// <summary>Vendor tool only. Signs the customer's challenge.</summary>
    public static string CreateCode(string challenge, string username, string privateKeyBase64)
    {
        // The challenge is 12 characters; refuse to sign anything else.
        if (NormalizeChallenge(challenge).Length != 12)
            throw new ArgumentException("A challenge is 12 letters and digits, like K7PQ-2MXR-9TAD.");

        using var ecdsa = ECDsa.Create();
        var key = Convert.FromBase64String(privateKeyBase64.Trim());

        // Accept both key formats: a plain EC private key, or PKCS#8.
        try { ecdsa.ImportECPrivateKey(key, out _); }
        catch (CryptographicException) { ecdsa.ImportPkcs8PrivateKey(key, out _); }

        // SignData and VerifyData both use the same default signature format, so the two ends
        // agree. The Base64 is then made URL-safe and unpadded, which Verify undoes.
        var der = ecdsa.SignData(Message(challenge, username), HashAlgorithmName.SHA256);
        return Convert.ToBase64String(der)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// What the customer sends when they only have the admin's voice.
    ///
    /// It trades strength for being typeable over a phone: 40 bits of HMAC, folded into
    /// 8 characters of the same 32 letter alphabet. Every challenge has to be worked out
    /// separately.
    ///
    /// <see cref="VerifyOffline"/> checks it with <c>FixedTimeEquals</c> after a normalised
    /// length compare.
    /// </summary>
    public static string OfflineCode(byte[] secret, string challenge, string username)
    {
        if (NormalizeChallenge(challenge).Length != 12)
            throw new ArgumentException("A challenge is 12 letters and digits, like K7PQ-2MXR-9TAD.");

        // A different prefix from the signed message keeps the offline input distinct from the
        // signed one. Note that VerifyOffline refuses secrets under 16 bytes, but this method does
        // not.
        var mac = HMACSHA256.HashData(secret,
            Encoding.UTF8.GetBytes("TALDEVIA-VENDOR-OFFLINE|1|" +
                                   NormalizeChallenge(challenge) + "|" +
                                   (username ?? "").Trim().ToLowerInvariant()));

        // 40 bits into eight 5 bit groups, each read off the same alphabet as the
        // challenge (no O/0 or I/1).
        ulong bits = 0;
        // The first five MAC bytes, big-endian, fill the low 40 bits; the rest of the 32 byte MAC
        // is dropped.
        for (int i = 0; i < 5; i++) bits = (bits << 8) | mac[i];

        var chars = new char[8];
        // Filling from the end puts the lowest 5 bits in the last character, so the first
        // character carries the top 5 bits of the 40.
        for (int i = 7; i >= 0; i--) { chars[i] = Alphabet[(int)(bits & 31)]; bits >>= 5; }
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    }

    /// <summary>True when <paramref name="code"/> is the offline form of this challenge.</summary>
    public static bool VerifyOffline(byte[] secret, string challenge, string username, string code)
    {
        if (secret is null || secret.Length < 16 || string.IsNullOrWhiteSpace(code)) return false;

        var typed = NormalizeChallenge(code);
        // Normalising lets the admin read the code with or without the hyphen, in either case.
        if (typed.Length != 8) return false;

        // A challenge that is not 12 characters makes OfflineCode throw, and the catch turns that
        // into a refusal.
        try
        {
            // Encoding.ASCII turns any non-ASCII letter typed into '?', which is still one byte.
            // Both arrays are therefore 8 bytes long, and such a character never matches.
            var expected = NormalizeChallenge(OfflineCode(secret, challenge, username));

            // Compare the whole string rather than returning on the first bad digit, so a
            // wrong guess is not cheaper to check than a right one.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(typed));
        }
        catch { return false; }
    }

    /// <summary>
    /// The payload a vendor tool scans off a customer's QR sheet.
    ///
    /// <para>Format is <c>barqauth:1|CHALLENGE|user|installid|product</c>, one line, built in
    /// one place so the decoder and the encoder cannot disagree over a character.</para>
    /// </summary>
    public static string QrPayload(string challenge, string username, string installId, string product) =>
        $"barqauth:1|{NormalizeChallenge(challenge)}|{(username ?? "").Trim().ToLowerInvariant()}|{installId}|{product}";

    public static bool Verify(string challenge, string username, string code,
        string publicKeyBase64 = SupportPublicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(code) || publicKeyBase64 == "REPLACE-ME") return false;

        try
        {
            // Undo the URL-safe Base64 that CreateCode emits.
            var b64 = new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray())
                .Replace('-', '+').Replace('_', '/');
            // Restores the padding that CreateCode trimmed. An 86 character code has 86 % 4 = 2,
            // so two '=' are added; a length already divisible by 4 gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var der = Convert.FromBase64String(b64);

            using var ecdsa = ECDsa.Create();
            // The key is imported on every call. A malformed key lands in the catch and reads as
            // an invalid unlock.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // The message is rebuilt from the challenge and username given here. A code only
            // verifies for the same challenge and username, after normalising, trimming and
            // lowercasing.
            return ecdsa.VerifyData(Message(challenge, username), der, HashAlgorithmName.SHA256);
        }
        catch
        {
            // Any malformed key or signature is simply an invalid unlock.
            return false;
        }
    }
}
