using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Keeps this machine's <see cref="TrialState"/> in an encrypted file under ProgramData, beside
/// the licence and enforcement records. A missing or unreadable file reads as a fresh state.
/// </summary>
public class TrialStore
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuadeLia", "trial.dat");

    private readonly string _path;

    public TrialStore() : this(DefaultPath) { }

    public TrialStore(string path) => _path = path;

    public TrialState Load(DateTime nowUtc)
    {
        try
        {
            if (!File.Exists(_path)) return TrialState.Fresh(nowUtc);
            var json = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.LocalMachine));
            return JsonSerializer.Deserialize<TrialState>(json) ?? TrialState.Fresh(nowUtc);
        }
        catch
        {
            return TrialState.Fresh(nowUtc);
        }
    }

    public void Save(TrialState state)
    {
        try
        {
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state)), null, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written to a temporary file first so a crash never leaves half a record.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, _path, overwrite: true);
        }
        catch
        {
            // The state stays in memory; the next save tries again.
        }
    }
}
