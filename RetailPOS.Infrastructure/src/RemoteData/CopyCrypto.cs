namespace RetailPOS.Infrastructure.RemoteData;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// The 32-byte key a shop's copy is sealed under.
/// </summary>
public sealed class CopyKey
{
    private const byte Version = 1;
    private readonly byte[] _key;

    public CopyKey(byte[] key)
    {
        // 32 bytes selects AES-256. The array is kept as given, so the caller must not change it
        // afterwards.
        if (key.Length != 32) throw new ArgumentException("The shop key must be 32 bytes.", nameof(key));
        _key = key;
    }

    public static CopyKey New() => new(RandomNumberGenerator.GetBytes(32));
    public static CopyKey FromBase64(string s) => new(Convert.FromBase64String(s));
    public string ToBase64() => Convert.ToBase64String(_key);

    /// <summary>
    /// The first eight hex digits of the key's hash: enough to tell two keys
    /// apart without showing either.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(_key)).Substring(0, 8);

    /// <summary>
    /// AES-GCM under a fresh nonce. The context binds the text, so a sealed
    /// page cannot be replayed as a command (or across shops): change any one
    /// and the tag does not verify.
    /// </summary>
    public byte[] Seal(ReadOnlySpan<byte> plain, string context)
    {
        // Compression comes before encryption because ciphertext does not compress.
        byte[] compressed;
        using (var ms = new MemoryStream())
        {
            using (var g = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                g.Write(plain);
            compressed = ms.ToArray();
        }
        // A fresh random 12-byte nonce for every seal. GCM must not see one nonce twice under the
        // same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[compressed.Length];
        using (var aes = new AesGcm(_key, 16))
            aes.Encrypt(nonce, compressed, cipher, tag, Encoding.UTF8.GetBytes(context));

        // The layout is: byte 0 the version, 1–12 the nonce, 13–28 the tag, and from 29 on the
        // ciphertext. That makes 29 bytes of overhead.
        var result = new byte[1 + 12 + 16 + cipher.Length];
        result[0] = Version;
        nonce.CopyTo(result, 1);
        tag.CopyTo(result, 13);
        cipher.CopyTo(result, 29);
        return result;
    }

    public byte[] Open(byte[] sealedBytes, string context)
    {
        // Exactly 29 bytes is accepted and means an empty ciphertext.
        if (sealedBytes.Length < 29 || sealedBytes[0] != Version)
            throw new CryptographicException("Unknown sealed format.");

        var cipher = new byte[sealedBytes.Length - 29];
        using (var aes = new AesGcm(_key, 16))
            // Decrypt throws on any tampering or wrong context.
            aes.Decrypt(sealedBytes.AsSpan(1, 12), sealedBytes.AsSpan(29), sealedBytes.AsSpan(13, 16),
                       cipher, Encoding.UTF8.GetBytes(context));

        // Decompression runs only after Decrypt has verified the tag, so gzip never sees
        // unauthenticated bytes.
        using var g = new System.IO.Compression.GZipStream(new MemoryStream(cipher), System.IO.Compression.CompressionMode.Decompress);
        using var result = new MemoryStream();
        g.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// The distinct prefixes keep page, command and result contexts from ever being equal, even for
    /// the same shop and id.
    /// </summary>
    public static string PageContext(string shopId, string table, int page) =>
        $"BQCOPY1|{shopId}|{table}|{page}";

    public static string CommandContext(string shopId, string idem) => $"BQCMD1|{shopId}|{idem}";
    public static string ResultContext(string shopId, string idem) => $"BQRES1|{shopId}|{idem}";

    /// <summary>Seal a canonical page and hand back its hash.</summary>
    public byte[] SealPage(string shopId, CopyPage page, out string hash)
    {
        var canonical = page.Canonical();
        hash = CopyPage.Hash(canonical);
        // Framed is the 32 raw hash bytes followed by the canonical page. A 1000-byte page becomes
        // 1032 bytes.
        var framed = new byte[32 + canonical.Length];
        Convert.FromHexString(hash).CopyTo(framed, 0);
        canonical.CopyTo(framed, 32);
        return Seal(framed, PageContext(shopId, page.Table, page.Page));
    }

    /// <summary>Open a page payload: the canonical page and the hash computed over it.</summary>
    public (string Hash, JsonDocument Page) OpenPage(string shopId, string table, int page, byte[] sealedBytes)
    {
        var framed = Open(sealedBytes, PageContext(shopId, table, page));
        var hash = Convert.ToHexString(framed.AsSpan(0, 32)).ToLowerInvariant();
        var canonical = framed.AsSpan(32).ToArray();
        // Both hashes are lowercase hex, so an ordinal string compare is enough.
        if (CopyPage.Hash(canonical) != hash)
            throw new CryptographicException("A page's content does not match its hash.");
        // The caller owns the JsonDocument and must dispose it.
        return (hash, JsonDocument.Parse(canonical));
    }
}

/// <summary>
/// What the remote session remembers between runs, as one JSON file it
/// updates with a temp-and-rename; a corrupt copy means "start again".
/// </summary>
public sealed class CopyState
{
    public int Generation { get; set; }

    /// <summary>The model hash the pages were laid out under.</summary>
    public string? Model { get; set; }

    public string? KeyFingerprint { get; set; }

    /// <summary>Each table and page's hash, keyed by <see cref="Key"/>.</summary>
    public Dictionary<string, string> Pages { get; set; } = new(StringComparer.Ordinal);

    public DateTime? LastFullUtc { get; set; }
    public DateTime? LastPublishUtc { get; set; }

    /// <summary>
    /// For example, ("Products", 3) gives "Products|3".
    /// </summary>
    public static string Key(string table, int page) => table + "|" + page;

    /// <summary>
    /// A missing file and any read or parse failure both give a fresh state: Generation 0 and no
    /// pages.
    /// </summary>
    public static CopyState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? System.Text.Json.JsonSerializer.Deserialize<CopyState>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch { return new(); } // a corrupt copy is the same as none: start again
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing beside the target and then renaming means a crash mid-write leaves the previous
        // file whole.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this));
        File.Move(tmp, path, overwrite: true);
    }
}
