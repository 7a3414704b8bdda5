/*
 * Turns PDF invoices into UBL XML files. Chosen paths are narrowed to .pdf files, skipped when
 * already listed, and read one at a time on a background thread: the PDF text layer is used first,
 * OCR is used only when there is none, and the lines are parsed into an editable draft. Each file
 * becomes a PdfToUblDocument whose Status reports the outcome. Exporting validates the selected
 * draft or every draft and writes UTF-8 XML. ExportAll's enabled state depends on the whole list,
 * so every method that changes Documents refreshes it by hand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Client.Wpf.Services.PdfToUbl;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>ملف PDF واحد داخل اللستة، مع حالته بعد القراءة</summary>
public partial class PdfToUblDocument : ObservableObject
{
    public string FilePath { get; init; } = "";
    public string FileName => Path.GetFileName(FilePath);
    public UblInvoiceDraft? Draft { get; init; }
    /// <summary>
    /// A failed read leaves Draft null and puts the reason in Status, so the entry stays listed but
    /// can't be edited or exported.
    /// </summary>
    public bool CanConvert => Draft != null;
    /// <summary>مسحوبة بـ OCR لأن الملف صورة لا نص</summary>
    public bool ReadByOcr { get; init; }
    /// <summary>
    /// Observable so the list shows status changes made later by ExportAll.
    /// </summary>
    [ObservableProperty] private string status = "";
}

/// <summary>
/// تحويل فواتير PDF إلى UBL 2.1 — يقرأ طبقة نص الـPDF (أو يستعين بالـOCR إن لم
/// تكن فيه طبقة نص) ويعرض الفاتورة في شاشة تعديل قبل التصدير.
/// </summary>
public partial class PdfToUblViewModel : ObservableObject
{
    private readonly LocalizationService _loc;

    /// <summary>PDFs مفتوحة — كل واحد يتحول فاتورة منفصلة</summary>
    public ObservableCollection<PdfToUblDocument> Documents { get; } = new();

    /// <summary>
    /// Changing the selection re-raises Draft and re-checks four commands. ExportAll is not listed
    /// here because it depends on Documents, not on the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Draft))]
    [NotifyCanExecuteChangedFor(nameof(ExportSelectedCommand), nameof(RemoveSelectedCommand),
        nameof(AddLineCommand), nameof(RemoveLineCommand))]
    private PdfToUblDocument? selectedDocument;

    /// <summary>مفتوحة للتعديل في اللوحة</summary>
    public UblInvoiceDraft? Draft => SelectedDocument?.Draft;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private UblInvoiceLine? selectedLine;

    /// <summary>
    /// Passed to UblInvoiceXmlWriter.Write on every save, single or bulk.
    /// </summary>
    [ObservableProperty] private bool includeZatcaPlaceholders;

    [ObservableProperty]
    private string statusMessage = "";

    /// <summary>
    /// True only while AddFilesAsync is reading files.
    /// </summary>
    [ObservableProperty] private bool isBusy;

    /// <summary>
    /// الاختيار هنا رمز UBL لا اسم مترجم — 10 و 30 و 42 و 48 رموز ثابتة لطرق الدفع.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> PaymentMeansOptions { get; } = new[]
    {
        new KeyValuePair<string, string>("10", "10 - Cash"),
        new KeyValuePair<string, string>("30", "30 - Credit"),
        new KeyValuePair<string, string>("42", "42 - Bank transfer"),
        new KeyValuePair<string, string>("48", "48 - Card"),
    };

    public PdfToUblViewModel(LocalizationService loc)
    {
        _loc = loc;
    }

    [RelayCommand]
    private void Browse()
    {
        // يسمح باختيار عدة ملفات PDF دفعة وحدة
        var dialog = new OpenFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            Multiselect = true,
            Title = _loc["UI.PdfUbl.Browse"]
        };
        // ShowDialog returns bool?, so a cancelled or closed dialog also skips adding.
        if (dialog.ShowDialog() == true)
            AddFiles(dialog.FileNames);
    }

    /// <summary>
    /// يبدأ القراءة ولا ينتظر انتهاءها؛ من يحتاج الانتظار يستدعي AddFilesAsync.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths)
        => _ = AddFilesAsync(paths);

    /// <summary>
    /// ToList takes a snapshot of the filtered paths before any await. Because each document is
    /// added before the next path is checked, the same path picked twice in one batch is also
    /// skipped after its first read. Non-PDF paths are dropped silently.
    /// </summary>
    public async Task AddFilesAsync(IEnumerable<string> paths)
    {
        PdfToUblDocument? firstAdded = null;
        IsBusy = true;
        try
        {
            foreach (var path in paths.Where(p => string.Equals(
                Path.GetExtension(p), ".pdf", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (Documents.Any(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                    continue; // نفس الملف مرتين

                StatusMessage = string.Format(_loc["UI.PdfUbl.Reading"], Path.GetFileName(path));
                // Task.Run keeps parsing and OCR off the UI thread. The await returns to the
                // calling context before Documents.Add, and files are read in sequence.
                var doc = await Task.Run(() => Load(path));
                Documents.Add(doc);
                firstAdded ??= doc;
            }
            // If Load throws, the reading message is left in place, but finally still clears
            // IsBusy.
            StatusMessage = "";
        }
        finally
        {
            IsBusy = false;
        }
        // Selects the first newly added file. When every path was a duplicate or not a PDF, the
        // current selection is kept.
        if (firstAdded != null) SelectedDocument = firstAdded;
        ExportAllCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Always returns a document, even on failure, so an unreadable file still appears in the list
    /// with its reason.
    /// </summary>
    private PdfToUblDocument Load(string path)
    {
        var read = PdfTextReader.Read(path);
        if (read.Error != null)
            return new PdfToUblDocument { FilePath = path, Status = string.Format(_loc["UI.PdfUbl.OpenFailed"], read.Error) };

        var lines = read.Lines;
        var byOcr = false;

        if (!read.HasTextLayer)
        {
            // فاتورة ممسوحة ضوئياً بلا طبقة نص — نقرأها بالـOCR
            var ocr = PdfOcrClient.Read(path, 120000);
            // A successful OCR run whose lines contain no letter or digit counts as having no
            // text.
            var err = ocr.Failure switch
            {
                PdfOcrClient.Failure.HelperMissing => _loc["UI.PdfUbl.OcrMissing"],
                PdfOcrClient.Failure.NoOcrLanguage => _loc["UI.PdfUbl.OcrNoLanguage"],
                PdfOcrClient.Failure.Failed => string.Format(_loc["UI.PdfUbl.OcrFailed"], ocr.Error),
                _ => ocr.Lines.Any(l => l.Any(char.IsLetterOrDigit)) ? null : _loc["UI.PdfUbl.NoTextLayer"],
            };
            if (err != null)
                return new PdfToUblDocument { FilePath = path, Status = err };
            lines = ocr.Lines;
            byOcr = true;
        }

        // Status precedence: no lines found comes first, then the OCR notice (which replaces the
        // review check), then lines needing review or totals that differ from the PDF, and
        // otherwise OK.
        var draft = InvoiceTextParser.Parse(lines);
        var status = draft.Lines.Count == 0
            ? _loc["UI.PdfUbl.NoLinesFound"]
            : byOcr
                ? _loc["UI.PdfUbl.ReadByOcr"]
                : draft.Lines.Any(l => l.NeedsReview) || draft.TotalsDifferFromPdf
                    ? _loc["UI.PdfUbl.CheckFields"]
                    : _loc["UI.PdfUbl.ReadOk"];

        return new PdfToUblDocument
        {
            FilePath = path,
            Draft = draft,
            Status = status,
            ReadByOcr = byOcr,
        };
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void RemoveSelected()
    {
        if (SelectedDocument == null) return;
        var index = Documents.IndexOf(SelectedDocument);
        Documents.Remove(SelectedDocument);
        // Keeps the cursor in place. For example, removing index 2 of three items leaves two, so
        // Math.Min(2, 1) selects index 1, the new last item.
        SelectedDocument = Documents.Count == 0 ? null : Documents[Math.Min(index, Documents.Count - 1)];
        ExportAllCommand.NotifyCanExecuteChanged();
    }

    private bool HasSelection() => SelectedDocument != null;

    private bool HasDraft() => Draft != null;

    [RelayCommand(CanExecute = nameof(HasDraft))]
    private void AddLine()
    {
        if (Draft == null) return;
        var line = new UblInvoiceLine();
        Draft.Lines.Add(line);
        // Selecting the new blank line enables RemoveLine and lets the editor focus on it.
        SelectedLine = line;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private void RemoveLine()
    {
        if (Draft != null && SelectedLine != null) Draft.Lines.Remove(SelectedLine);
    }

    private bool CanRemoveLine() => Draft != null && SelectedLine != null;

    [RelayCommand(CanExecute = nameof(HasDraft))]
    private void ExportSelected()
    {
        if (Draft == null) return;
        // Validation runs before the save dialog, so an invalid draft never opens it and the first
        // error is shown instead.
        var error = Validate(Draft);
        if (error != null) { StatusMessage = error; return; }

        var dialog = new SaveFileDialog
        {
            Filter = "XML (*.xml)|*.xml",
            FileName = SafeFileName(Draft.InvoiceNumber) + ".xml",
            InitialDirectory = Path.GetDirectoryName(SelectedDocument!.FilePath),
        };
        if (dialog.ShowDialog() != true) return;

        // Only I/O and permission errors become a status message. Other exceptions propagate.
        try
        {
            Save(Draft, dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = ex.Message;
            return;
        }
        StatusMessage = string.Format(_loc["UI.PdfUbl.Saved"], dialog.FileName);
    }

    private bool HasAnyDraft() => Documents.Any(d => d.CanConvert);

    [RelayCommand(CanExecute = nameof(HasAnyDraft))]
    private void ExportAll()
    {
        var dialog = new OpenFolderDialog { Title = _loc["UI.PdfUbl.ChooseFolder"] };
        if (dialog.ShowDialog() != true) return;

        int saved = 0, skipped = 0;
        foreach (var doc in Documents)
        {
            // Entries whose read failed are counted as skipped and keep their read error. Invalid
            // drafts get their validation message in Status.
            if (doc.Draft == null || Validate(doc.Draft) != null)
            {
                skipped++;
                if (doc.Draft != null) doc.Status = Validate(doc.Draft) ?? "";
                continue;
            }
            try
            {
                // The file name comes from the invoice number, which Validate has already
                // confirmed is not blank.
                Save(doc.Draft, Path.Combine(dialog.FolderName, SafeFileName(doc.Draft.InvoiceNumber) + ".xml"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
                doc.Status = ex.Message;
                continue;
            }
            doc.Status = _loc["UI.PdfUbl.Exported"];
            saved++;
        }
        // Sums up how many were saved and skipped and the folder used.
        StatusMessage = string.Format(_loc["UI.PdfUbl.SavedAll"], saved, skipped, dialog.FolderName);
    }

    /// <summary>
    /// يرجع رسالة أول خطأ أو null: ما نصدّر فاتورة بلا رقمها أو تاريخها أو بنودها،
    /// ولا بوقت مكتوب بغير صيغة HH:mm:ss.
    /// </summary>
    private string? Validate(UblInvoiceDraft d)
    {
        // Rules are checked in order and the first failure is returned. Time is optional, but if
        // given it must match HH:mm:ss after trimming, so "14:30" is rejected for lacking seconds.
        if (string.IsNullOrWhiteSpace(d.InvoiceNumber))
            return _loc["UI.PdfUbl.NeedInvoiceNo"];
        if (d.IssueDate == null)
            return _loc["UI.PdfUbl.NeedDate"];
        if (d.Lines.Count == 0)
            return _loc["UI.PdfUbl.NeedLines"];
        if (!string.IsNullOrWhiteSpace(d.IssueTime)
            && !TimeOnly.TryParseExact(d.IssueTime.Trim(), "HH:mm:ss", out _))
            return _loc["UI.PdfUbl.BadTime"];
        return null;
    }

    /// <summary>
    /// Overwrites any existing file and uses UTF-8 without a byte-order mark.
    /// </summary>
    private void Save(UblInvoiceDraft d, string path) =>
        File.WriteAllText(path,
            UblInvoiceXmlWriter.Write(d, IncludeZatcaPlaceholders),
            new System.Text.UTF8Encoding(false));

    /// <summary>
    /// رقم الفاتورة بيصير اسم الملف — لازم ينظف من حروف تكسر المسار.
    /// </summary>
    private static string SafeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Trims the name, then replaces each character that is invalid in a file name with '_', so
        // "A/17" becomes "A_17".
        var safe = new string(name.Trim().Select(c => bad.Contains(c) ? '_' : c).ToArray());
        // An empty result falls back to "invoice".
        return safe.Length == 0 ? "invoice" : safe;
    }
}
