/*
 * Turns each page of the PDF named on the command line into tab-separated OCR word records on
 * standard output, using Windows OCR engines for English and Arabic when they are installed. Main
 * renders every page at several widths and keeps the render whose words contain the most digits,
 * using total word count to break ties. When both engines exist, it reruns the kept bitmap through
 * the Arabic engine and puts Arabic words in place of the English words they overlap. Output lines
 * start with L for languages, W for words or E for an error, and an error gives exit code 1.
 */
#pragma warning disable CS0618
using System.Text;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace RetailPOS.PdfOcr;

internal static class Program
{
    /// <summary>
    /// Word boxes are scaled to this width so that renders of different widths give comparable
    /// coordinates; a 4800-pixel render uses a scale of 0.5.
    /// </summary>
    private const double OutputWidth = 2400;
    /// <summary>
    /// Order matters because only a strictly higher score replaces the best render, so on a tie the
    /// earlier width wins.
    /// </summary>
    private static readonly uint[] RenderWidths = [2400, 4800, 3200];

    private static async Task<int> Main(string[] args)
    {
        try
        {
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            if (args.Length != 1 || !File.Exists(args[0])) return Fail("Usage: RetailPOS.PdfOcr.exe <file.pdf>");

            var en = CreateEngine("en");
            var ar = CreateEngine("ar");
            if (en is null && ar is null) return Fail("NO_OCR_LANGUAGE");
            // Prints the language tags of the engines that were created, comma-separated.
            Console.WriteLine("L\t" + string.Join(",", new[] { en, ar }.Where(e => e is not null).Select(e => e!.RecognizerLanguage.LanguageTag)));

            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(args[0]));
            var document = await PdfDocument.LoadFromFileAsync(file);
            for (uint p = 0; p < document.PageCount; p++)
                using (var page = document.GetPage(p))
                {
                    // English is the main engine, and Arabic runs alone only when no English
                    // recognizer exists.
                    var engine = en ?? ar!;
                    SoftwareBitmap? best = null;
                    List<Word> bestWords = [];
                    // The tuple compares digit-bearing words first and then all words, and (-1,
                    // -1) lets the first render always win.
                    var bestScore = (-1, -1);

                    foreach (var width in RenderWidths)
                    {
                        var bitmap = await RenderAsync(page, width);
                        var words = Words(await engine.RecognizeAsync(bitmap), OutputWidth / bitmap.PixelWidth).ToList();
                        var score = (words.Count(w => w.Text.Any(char.IsDigit)), words.Count);
                        // A render that scores no better is disposed at once, so at most two
                        // bitmaps are held at a time.
                        if (score.CompareTo(bestScore) <= 0) { bitmap.Dispose(); continue; }
                        best?.Dispose();
                        best = bitmap;
                        bestWords = words;
                        bestScore = score;
                    }
                    if (en is not null && ar is not null && best is not null)
                    {
                        var secondPass = await ar.RecognizeAsync(best);
                        var arabic = Words(secondPass, OutputWidth / best.PixelWidth).Where(w => w.Text.Any(IsArabicLetter)).ToList();
                        // Drops each English word whose padded center falls inside an Arabic word
                        // box, then appends the Arabic words, which come last on the page.
                        bestWords = bestWords.Where(w => !arabic.Any(a => a.Covers(w))).Concat(arabic).ToList();
                    }
                    best?.Dispose();
                    // Page numbers are 1-based, and tabs in the text become spaces so the fields
                    // can still be split.
                    foreach (var w in bestWords)
                        Console.WriteLine($"W\t{p + 1}\t{w.X:0}\t{w.Y:0}\t{w.W:0}\t{w.H:0}\t{w.Text.Replace('\t', ' ')}");
                }
            return 0;
        }
        catch (Exception ex) { return Fail(ex.Message); }
    }

    /// <summary>
    /// Line breaks are flattened so the message stays on a single E line.
    /// </summary>
    private static int Fail(string message) { Console.WriteLine("E\t" + message.Replace('\n', ' ').Replace('\r', ' ')); return 1; }

    private static OcrEngine? CreateEngine(string languagePrefix)
    {
        var language = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(l => l.LanguageTag.StartsWith(languagePrefix, StringComparison.OrdinalIgnoreCase));
        return language is null ? null : OcrEngine.TryCreateFromLanguage(new Language(language.LanguageTag));
    }

    private static async Task<SoftwareBitmap> RenderAsync(PdfPage page, uint requestedWidth)
    {
        var w = Math.Min(requestedWidth, OcrEngine.MaxImageDimension);
        // Height follows the page aspect ratio under the same cap, and Math.Max avoids dividing by
        // a zero width.
        var h = (uint)Math.Min(OcrEngine.MaxImageDimension, w * page.Size.Height / Math.Max(1, page.Size.Width));
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = w, DestinationHeight = h });
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }

    private static IEnumerable<Word> Words(OcrResult result, double scale) =>
        result.Lines.SelectMany(l => l.Words).Select(w => new Word(w.Text, w.BoundingRect.X * scale, w.BoundingRect.Y * scale, w.BoundingRect.Width * scale, w.BoundingRect.Height * scale));

    /// <summary>
    /// Arabic-Indic digits fall outside these ranges, so a second-pass word needs at least one
    /// letter here to be kept.
    /// </summary>
    private static bool IsArabicLetter(char c) =>
        c is >= '\u0621' and <= '\u064A' or >= '\u066E' and <= '\u06D3' or >= '\u0750' and <= '\u077F'
             or >= '\uFB50' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFC';

    private sealed record Word(string Text, double X, double Y, double W, double H)
    {
        /// <summary>
        /// Tests whether the other word's center lies in this box widened by 30% of its height on
        /// each side; with X=100, W=50 and H=20 the margin is 6, so center x values from 94 to 156
        /// count.
        /// </summary>
        public bool Covers(Word o)
        {
            var cx = o.X + o.W / 2; var cy = o.Y + o.H / 2;
            var m = H * 0.3;
            return cx >= X - m && cx <= X + W + m && cy >= Y - m && cy <= Y + H + m;
        }
    }
}
