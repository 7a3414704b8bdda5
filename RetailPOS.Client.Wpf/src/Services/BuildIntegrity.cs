using System.Security.Cryptography;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// A short fingerprint of the program files beside the executable (its .dll and .exe files),
/// shown in the health report so support can tell whether two PCs run the same files.
/// </summary>
public static class BuildIntegrity
{
    private static readonly Lazy<string> _digest = new(Compute);

    /// <summary>The first 12 hex digits of a SHA-256 over the files' names and contents, in name order.</summary>
    public static string Digest => _digest.Value;

    private static string Compute()
    {
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var dir = AppContext.BaseDirectory;
            var files = Directory.EnumerateFiles(dir, "*.dll").Concat(Directory.EnumerateFiles(dir, "*.exe"))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                sha.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(file).ToLowerInvariant()));
                sha.AppendData(File.ReadAllBytes(file));
            }
            return Convert.ToHexString(sha.GetHashAndReset())[..12].ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "unreadable";
        }
    }
}
