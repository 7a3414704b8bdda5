namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Local file store for inbox items and task attachments. Lives under the shared
/// ProgramData folder by default so every terminal sees the same files; override
/// with RETAILPOS_ATTACHMENTS.
/// </summary>
public static class AttachmentStore
{
    public static string Root
    {
        get
        {
            // A blank or whitespace variable counts as unset.
            var env = Environment.GetEnvironmentVariable("RETAILPOS_ATTACHMENTS");
            return string.IsNullOrWhiteSpace(env)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadeLia", "Attachments")
                : env;
        }
    }

    /// <summary>Copies a source file into the store and returns its stored path.</summary>
    public static string Save(string sourcePath, string area)
    {
        // Files are grouped by area, then by local-time month.
        var dir = Path.Combine(Root, area, DateTime.Now.ToString("yyyy-MM"));
        Directory.CreateDirectory(dir);
        // The timestamp is 15 characters, plus "-", plus the first 12 GUID hex digits, giving 28
        // characters before the extension.
        var name = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..28] + Path.GetExtension(sourcePath);
        var dest = Path.Combine(dir, name);
        // Because overwrite is false, a name collision throws instead of replacing an existing
        // file.
        File.Copy(sourcePath, dest, overwrite: false);
        return dest;
    }
}
