// Stand-in for the Windows PDF/OCR WinRT APIs: Windows.Media.Ocr, reading words and their boxes with tesseract-ocr (TSV output).
using System.Globalization;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    /// <summary>Tesseract's language codes and the tags the engine reports for them.</summary>
    private static readonly Dictionary<string, string> Tags = new() { ["eng"] = "en", ["ara"] = "ar" };

    private readonly string _code;

    private OcrEngine(string code, Language language) { _code = code; RecognizerLanguage = language; }

    /// <summary>Largest side, in pixels, of a bitmap handed to the engine.</summary>
    public static uint MaxImageDimension => 10000;

    /// <summary>The installed tesseract languages that have a tag; none when tesseract is missing.</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages =>
        InstalledCodes().Where(Tags.ContainsKey).Select(c => new Language(Tags[c])).ToList();

    public Language RecognizerLanguage { get; }

    public static OcrEngine? TryCreateFromLanguage(Language language)
    {
        var installed = InstalledCodes().ToList();
        var code = installed.FirstOrDefault(c => Tags.TryGetValue(c, out var tag) && tag.Equals(language.LanguageTag, StringComparison.OrdinalIgnoreCase));
        // Pages in another script still carry Latin words and digits, so that engine also reads
        // English; tesseract's Arabic data alone turns Latin text into Arabic letters.
        if (code is not null && code != "eng" && installed.Contains("eng")) code += "+eng";
        return code is null ? null : new OcrEngine(code, language);
    }

    public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        var png = bitmap.Png ?? throw new ObjectDisposedException(nameof(SoftwareBitmap));
        var file = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(file, png);
        try
        {
            return Parse(await Tool.RunTextAsync("tesseract", file, "stdout", "-l", _code, "tsv"));
        }
        finally { File.Delete(file); }
    }

    private static IEnumerable<string> InstalledCodes()
    {
        try
        {
            // The first line is a heading ("List of available languages ..."); one code a line follows.
            return Tool.RunTextAsync("tesseract", "--list-langs").GetAwaiter().GetResult()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1).ToList();
        }
        catch (System.ComponentModel.Win32Exception) { return []; }
    }

    /// <summary>
    /// TSV columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
    /// Level 5 rows are words; words sharing block, paragraph and line form one line.
    /// </summary>
    private static OcrResult Parse(string tsv)
    {
        var lines = new List<OcrLine>();
        string? lineKey = null;
        foreach (var row in tsv.Split('\n').Skip(1))
        {
            var f = row.TrimEnd('\r').Split('\t');
            // Tesseract marks right-to-left words with direction marks (U+200E, U+200F), which are
            // no part of the word.
            var text = f.Length < 12 ? "" : f[11].Trim().Trim('\u200E', '\u200F');
            if (f[0] != "5" || text.Length == 0) continue;
            var key = $"{f[1]}/{f[2]}/{f[3]}/{f[4]}";
            if (key != lineKey) { lines.Add(new OcrLine()); lineKey = key; }
            double N(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
            lines[^1].WordList.Add(new OcrWord(text, new Rect(N(6), N(7), N(8), N(9))));
        }
        return new OcrResult(lines);
    }
}

public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrLine
{
    internal List<OcrWord> WordList { get; } = [];
    public IReadOnlyList<OcrWord> Words => WordList;
}

public sealed class OcrWord(string text, Rect boundingRect)
{
    public string Text { get; } = text;
    public Rect BoundingRect { get; } = boundingRect;
}
