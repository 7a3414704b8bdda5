// Stand-in for the Windows PDF/OCR WinRT APIs: runs the Debian command-line tools (poppler-utils, tesseract-ocr) they hand on to.
using System.Diagnostics;

namespace Windows;

internal static class Tool
{
    /// <summary>Runs a tool and returns its standard output; a non-zero exit throws with the tool's own message.</summary>
    public static async Task<byte[]> RunAsync(string tool, params string[] args)
    {
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        using var stdout = new MemoryStream();
        // Both pipes are drained while the tool runs, so a full pipe cannot stall it.
        var copy = p.StandardOutput.BaseStream.CopyToAsync(stdout);
        var stderr = p.StandardError.ReadToEndAsync();
        await Task.WhenAll(copy, stderr, p.WaitForExitAsync());
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{tool} failed ({p.ExitCode}): {stderr.Result.Trim()}");
        return stdout.ToArray();
    }

    public static async Task<string> RunTextAsync(string tool, params string[] args) =>
        System.Text.Encoding.UTF8.GetString(await RunAsync(tool, args));
}
