using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Network.Pairing;

public sealed class PairingException : Exception
{
    public PairingException(string message) : base(message) { }
}

/// <summary>
/// The pairing code is the ONLY thing that ever moves between machines, and it must
/// never carry the SQL password in the clear. So the package is AES-256-GCM encrypted with a
/// key derived from the passphrase (at least 6 characters) the cashier reads out (PBKDF2-SHA256, 200k rounds).
///
/// Format: "BQP1." + base64url( salt[16] | nonce[12] | tag[16] | cipherJson )
///
/// GCM gives confidentiality AND tamper detection: change one character and decryption fails,
/// so a mistyped or altered code can never silently join the wrong shop with wrong credentials.
///
/// 200k PBKDF2 rounds is deliberately slow for a brute force: an offline attacker who copies
/// the salt pays that cost on every guess.
/// </summary>
public static class PairingCodec
{
    private const string Prefix = "BQP1.";
    private const int SaltLen = 16, NonceLen = 12, TagLen = 16;
    private const int Iterations = 200_000;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string Encrypt(PairingPackage package, string passphrase)
    {
        // Length is counted after trimming, matching DeriveKey, so padding spaces cannot make a
        // short phrase pass.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Trim().Length < 6)
            throw new PairingException("The passphrase must be at least 6 characters.");

        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(package, Json);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
        byte[] key = DeriveKey(passphrase, salt);

        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagLen];
        using (var gcm = new AesGcm(key, TagLen))
            gcm.Encrypt(nonce, plain, cipher, tag, associatedData: salt);

        // The salt is bound as AAD: swapping in another pairing's salt fails the tag check
        // instead of decrypting to garbage.
        byte[] blob = new byte[SaltLen + NonceLen + TagLen + cipher.Length];
        salt.CopyTo(blob, 0);
        nonce.CopyTo(blob, SaltLen);
        tag.CopyTo(blob, SaltLen + NonceLen);
        cipher.CopyTo(blob, SaltLen + NonceLen + TagLen);

        // Base64url without padding: '+' becomes '-', '/' becomes '_', trailing '=' dropped.
        // Decrypt reverses all three.
        return Prefix + Convert.ToBase64String(blob).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    public static PairingPackage Decrypt(string text, string passphrase, DateTime? nowUtc = null)
    {
        text = (text ?? "").Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            throw new PairingException("This is not a pairing code from this software.");

        byte[] blob;
        try
        {
            string b64 = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: 22 chars get (4 - 2) % 4 = 2 '=', 24 chars get none.
            // A length with remainder 1 stays undecodable and reports as damaged.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            blob = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            throw new PairingException("The pairing code is damaged - copy it again completely.");
        }
        // The 44-byte header alone is rejected; at least one byte of ciphertext is required.
        if (blob.Length <= SaltLen + NonceLen + TagLen)
            throw new PairingException("The pairing code is too short.");

        // Offsets must mirror Encrypt: salt 0-15, nonce 16-27, tag 28-43, ciphertext from 44.
        var salt = blob[..SaltLen];
        var nonce = blob[SaltLen..(SaltLen + NonceLen)];
        var tag = blob[(SaltLen + NonceLen)..(SaltLen + NonceLen + TagLen)];
        var cipher = blob[(SaltLen + NonceLen + TagLen)..];
        var plain = new byte[cipher.Length];

        try
        {
            // A null passphrase becomes empty. A wrong key and a changed byte both fail the tag
            // check, so one message covers both.
            byte[] key = DeriveKey(passphrase ?? "", salt);
            using var gcm = new AesGcm(key, TagLen);
            gcm.Decrypt(nonce, cipher, tag, plain, associatedData: salt);
        }
        catch (CryptographicException)
        {
            throw new PairingException("Wrong passphrase, or the code was changed.");
        }

        PairingPackage? pkg;
        try { pkg = JsonSerializer.Deserialize<PairingPackage>(plain, Json); }
        catch (JsonException) { throw new PairingException("The pairing code content is not valid."); }

        // The version is read only from authenticated content, so it cannot be altered without
        // failing decryption.
        if (pkg is null || pkg.Version != 1)
            throw new PairingException("This pairing code is from a different version.");
        // nowUtc lets callers pin the clock. Expiry comes from authenticated data, so it cannot be
        // extended by editing the code.
        if (pkg.IsExpired(nowUtc ?? DateTime.UtcNow))
            throw new PairingException("This pairing code has expired. Make a new one on the server PC.");

        return pkg;
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt) =>
        // The phrase itself is what the cashier reads out; normalise so trailing space or
        // lowercase typing never changes the key.
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase.Trim().ToUpperInvariant()),
            salt, Iterations, HashAlgorithmName.SHA256, 32);
}
