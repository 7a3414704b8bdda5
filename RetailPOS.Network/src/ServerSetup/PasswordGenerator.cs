using System.Security.Cryptography;

namespace RetailPOS.Network.ServerSetup;

/// <summary>Random secrets for the prepare step: the app login's password and the pairing passphrase.</summary>
public static class PasswordGenerator
{
    private const string PasswordChars =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_.!#%+";

    /// <summary>
    /// Upper-case letters and digits without the look-alikes 0/O and 1/I/L, because a person reads
    /// the passphrase out and types it on the other PC.
    /// </summary>
    private const string PassphraseChars = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>A machine password of <paramref name="length"/> characters; nobody types it.</summary>
    public static string Generate(int length) => RandomNumberGenerator.GetString(PasswordChars, length);

    /// <summary>Three groups of four characters, e.g. K7QM-3XPD-HW9C.</summary>
    public static string GeneratePassphrase() =>
        string.Join("-", Enumerable.Range(0, 3).Select(_ => RandomNumberGenerator.GetString(PassphraseChars, 4)));
}
