/*
 * Drives a designer that edits either an A4 page layout (InvoiceDesign) or an 80 mm receipt layout
 * (ThermalDesign), one document type at a time. The A4 design's columns, info fields, header lines
 * and signature slots are mirrored into observable row lists. SyncRowsIntoDesign copies those rows
 * back before every snapshot, save, export and timer tick. A half-second DispatcherTimer
 * recomputes the unsaved flag by comparing a name-plus-JSON snapshot with the one taken at the
 * last load or save. The same tick redraws the preview in the background only when the
 * design-plus-language key differs from the last one drawn. Changing the selected document type
 * clears the preview caches and runs SwitchDocumentAsync, which reloads the saved-design list and
 * then keeps unsaved work, opens the default, or falls back to a standard page. Save, default,
 * delete, restore, import and export go through the print-design API or package files, behind
 * permission checks and confirmation dialogs.
 */
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Reporting.Designs;
using RetailPOS.Reporting.Templates;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>
/// The invoice designer. One design per document type (sales invoice, returns, delivery
/// notes, quotations, purchase invoices, statements); each saved, named design can be made
/// the print default for its document type, with the built-in Standard page kept until one
/// is chosen.
///
/// The same screen also edits 80 mm thermal receipts: the "80 mm thermal receipt" document
/// type edits a ThermalDesign and previews it with the receipt builder, while the other
/// document types preview as A4 pages.
/// </summary>
public partial class InvoiceStudioViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Print-design API: lists, loads, saves, deletes and versions designs, and sets or clears the
    /// per-document-type default.
    /// </summary>
    private readonly IPrintDesignApiClient _api;
    private readonly IA4InvoicePrintService _print;
    private readonly ISalesApiClient _salesApi;
    private readonly ISystemSettingsApiClient _settingsApi;
    /// <summary>
    /// Optional. When null, the "latest" preview source for quotations skips straight to the demo
    /// document.
    /// </summary>
    private readonly IQuotationApiClient? _quotationApi;
    private readonly PermissionContext _permissions;
    /// <summary>
    /// Optional. When null, the thermal sample carries no VAT or CR values.
    /// </summary>
    private readonly IZatcaApiClient? _zatcaApi;
    /// <summary>
    /// Preview and dirty-state watcher; Pause, Resume and Dispose start and stop it.
    /// </summary>
    private readonly DispatcherTimer _watch;
    /// <summary>
    /// True while RenderPreviewAsync runs, so a timer tick does not start a second render on top of
    /// it.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Which model is live, set only by Edit and EditThermal. It decides CurrentJson, the render
    /// path, the export path and the saved document type, and it can differ from IsThermal while a
    /// document switch is still pending.
    /// </summary>
    private bool _editingThermal;
    /// <summary>
    /// Set before the await, so the shop's thermal language is requested at most once per instance,
    /// even when that request fails.
    /// </summary>
    private bool _thermalLanguageLoaded;
    /// <summary>
    /// Counter bumped by Import when it changes the document type. SwitchDocumentAsync compares it
    /// before and after its awaits to detect that case.
    /// </summary>
    private int _imports;
    /// <summary>
    /// Demo, latest-sale and latest-quotation documents are cached. They are cleared when the
    /// document type or the bilingual choice changes; a refresh clears the latest ones.
    /// </summary>
    private InvoiceDocument? _demoDocument;
    private InvoiceDocument? _latestSaleDocument;
    private InvoiceDocument? _latestQuotationDocument;
    /// <summary>
    /// Cached receipt sample data, valid only for the language stored in _thermalSampleLanguage.
    /// </summary>
    private (ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines, byte[]? Logo)? _thermalSample;
    private ThermalLanguage? _thermalSampleLanguage;
    /// <summary>
    /// Snapshot (name + JSON) taken at the last load or save; UpdateDirty compares against it.
    /// </summary>
    private string _savedJson = "";
    /// <summary>
    /// Key (JSON + "|" + preview language) of the last preview drawn or attempted. Clearing it to
    /// "" forces the next tick to redraw.
    /// </summary>
    private string _renderedJson = "";
    /// <summary>
    /// Filled by the Changing hook, so a declined switch knows which document type to return to.
    /// </summary>
    private StudioDocumentType? _leftDocumentType;
    /// <summary>
    /// While true, OnSelectedDocumentTypeChanged does not start a new SwitchDocumentAsync.
    /// </summary>
    private bool _puttingBack;

    /// <summary>
    /// List selection. It is set in code to the summary whose Id matches EditingId, or to null for
    /// unsaved designs.
    /// </summary>
    [ObservableProperty]
    private PrintDesignSummaryDto? selectedDesign;

    [ObservableProperty]
    private InvoiceDesign design;

    /// <summary>
    /// Server id of the open design. Null for samples, copies, imports and standard pages, so Save
    /// creates a new record and checks the add permission instead of the edit permission.
    /// </summary>
    [ObservableProperty]
    private int? editingId;

    /// <summary>
    /// Part of the dirty snapshot, so renaming alone marks the design unsaved.
    /// </summary>
    [ObservableProperty]
    private string editingName;

    /// <summary>
    /// Unsaved-changes flag. Recomputed on every tick and every name change, and checked by
    /// ConfirmDiscard and SetDefaultAsync.
    /// </summary>
    [ObservableProperty]
    private bool isDirty;

    [ObservableProperty]
    private BitmapSource? previewImage;

    /// <summary>
    /// Empty for a one-page preview, otherwise "1 / N".
    /// </summary>
    [ObservableProperty]
    private string previewPagesText = "";

    /// <summary>
    /// While open, loads and saves also reload the version list.
    /// </summary>
    [ObservableProperty]
    private bool isHistoryOpen;

    [ObservableProperty]
    private string? statusMessage;

    [ObservableProperty]
    private bool isError;

    /// <summary>
    /// Raised only around SaveAsync.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// The Zatca and quotation clients are optional. Their absence only narrows what the previews
    /// can show.
    /// </summary>
    public InvoiceStudioViewModel(IPrintDesignApiClient api, IA4InvoicePrintService print,
        ISalesApiClient salesApi, ISystemSettingsApiClient settingsApi, PermissionContext permissions,
        IZatcaApiClient? zatcaApi = null, IQuotationApiClient? quotationApi = null)
    {
        _quotationApi = quotationApi;
        _zatcaApi = zatcaApi;
        _api = api;
        _print = print;
        _salesApi = salesApi;
        _settingsApi = settingsApi;
        _permissions = permissions;

        // Start from the built-in Standard page on the first document type; InitializeAsync
        // then opens the saved default design, if there is one.
        selectedDocumentType = DocumentTypes[0];
        // Assigning the generated backing fields directly, here and on the line above, skips the
        // change hooks. Construction therefore neither starts SwitchDocumentAsync nor clears
        // caches.
        selectedPreviewSource = PreviewSources[0];
        // RebuildRows reads both Design and SelectedDocumentType (through AllColumns), so both
        // must be set before it runs.
        design = InvoiceDesign.Standard();
        editingName = design.Name;
        RebuildRows();

        // The preview follows the work by itself - a quiet re-render every half second
        // when the layout has changed.
        _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Every tick runs on the UI thread, so syncing rows and reading Design do not race with
        // bindings.
        _watch.Tick += (_, _) => OnWatchTick();
        _watch.Start();

        // Not awaited. The loaders it calls report their own failures through the status line.
        _ = InitializeAsync();
    }

    // ------------------------------------------------------------------ sources

    /// <summary>Document types the designer can edit.</summary>
    public IReadOnlyList<StudioDocumentType> DocumentTypes { get; } =
    [
        new("SalesInvoice", "UI.Studio.DocSalesInvoice"),
        new("CreditNote", "UI.Studio.DocCreditNote"),
        new("DeliveryNote", "UI.Studio.DocDeliveryNote"),
        new("Quotation", "UI.Studio.DocQuotation"),
        new("PurchaseInvoice", "UI.Studio.DocPurchaseInvoice"),
        new("CustomerStatement", "UI.Studio.DocCustomerStatement"),
        new("SupplierStatement", "UI.Studio.DocSupplierStatement"),
        new("ThermalReceipt", "UI.Studio.DocThermalReceipt"),
    ];

    /// <summary>
    /// Changing it raises the Changing hook (remembers the old value) and the Changed hook (clears
    /// caches, starts the switch).
    /// </summary>
    [ObservableProperty]
    private StudioDocumentType selectedDocumentType;

    /// <summary>Where the preview takes its data from: the demo document or the newest real one.</summary>
    public IReadOnlyList<StudioPreviewSource> PreviewSources { get; } =
    [
        new("demo", "UI.Studio.PreviewDemo"),
        new("latest", "UI.Studio.PreviewLatestSale"),
    ];

    /// <summary>
    /// True when the selected document is an 80 mm thermal receipt - the page ribbon
    /// switches its controls and the preview then.
    /// </summary>
    public bool IsThermal => SelectedDocumentType.Key == "ThermalReceipt";

    /// <summary>Opposite of <see cref="IsThermal"/> - the A4-only page options read this.</summary>
    public bool IsNotThermal => !IsThermal;

    /// <summary>Built-in starting designs.</summary>
    public IReadOnlyList<InvoiceDesignSample> Samples => InvoiceDesignSamples.All;

    /// <summary>
    /// Column palette for the selected document type: the Standard columns plus Reason,
    /// Item Code, Barcode, Unit, Qty and Discount.
    /// Statements use their own ledger columns instead of the invoice columns.
    /// </summary>
    private List<ItemColumn> AllColumns()
    {
        // Non-statement types get the Standard columns plus six extra ones; RebuildRows offers
        // only those not already in the design. Statement types use ledger columns instead of the
        // invoice columns.
        if (!DocumentDesigns.IsStatement(SelectedDocumentType.Key))
            return
            [
                .. InvoiceDesign.Standard().Items.Columns,
                new ItemColumn { Key = "Reason", HeaderEn = "Reason", HeaderAr = "السبب", Width = 90 },
                new ItemColumn { Key = "ItemCode", HeaderEn = "Item Code", HeaderAr = "رمز الصنف",
                    Width = 62, Align = ColumnAlign.Center },
                new ItemColumn { Key = "Barcode", HeaderEn = "Barcode", HeaderAr = "الباركود",
                    Width = 90, Align = ColumnAlign.Center },
                new ItemColumn { Key = "Unit", HeaderEn = "Unit", HeaderAr = "الوحدة",
                    Width = 40, Align = ColumnAlign.Center },
                new ItemColumn { Key = "QtyNumber", HeaderEn = "Qty", HeaderAr = "الكمية",
                    Width = 46, Align = ColumnAlign.Center },
                new ItemColumn { Key = "DiscountDisplay", HeaderEn = "Discount", HeaderAr = "الخصم",
                    Width = 56, Align = ColumnAlign.Right },
            ];
        // Statement types (customer and supplier) take their palette from DocumentDesigns rather
        // than from the invoice columns.
        return DocumentDesigns.StatementColumns();
    }

    /// <summary>
    /// Builds InfoField entries that carry only a Key; the other properties keep their defaults.
    /// </summary>
    private static List<InfoField> Fields(params string[] keys) => keys.Select(k => new InfoField { Key = k }).ToList();

    /// <summary>
    /// Full palette of document-info fields. This order is the order in which unchosen rows appear
    /// below the chosen ones.
    /// </summary>
    private static List<InfoField> AllDocumentFields() =>
        Fields(
            "InvoiceNo",
            "DateDisplay",
            "PaymentDisplay",
            "ReferenceDisplay",
            "InvoiceDateOnly",
            "InvoiceTime",
            "SupplyDate",
            "Status",
            "CurrencyCode",
            "PrintedAt",
            "OriginalInvoiceNo",
            "OriginalInvoiceDate",
            "RefundMode",
            "PeriodFrom",
            "PeriodTo");

    /// <summary>
    /// Full palette of customer or supplier fields, handled the same way as the document fields.
    /// </summary>
    private static List<InfoField> AllPartyFields() =>
        Fields(
            "PartyName",
            "PartyVat",
            "PartyAddress",
            "PartyPhone",
            "PartyVatNo",
            "PartyCr",
            "PartyCode",
            "PartyBuildingNo",
            "PartyStreet",
            "PartyDistrict",
            "PartyCity",
            "PartyPostalCode",
            "PartyAdditionalNo",
            "PartyCountry");

    /// <summary>
    /// Full palette of seller fields, handled the same way.
    /// </summary>
    private static List<InfoField> AllSellerFields() =>
        Fields(
            "SellerNameEn",
            "SellerNameAr",
            "SellerBuildingNo",
            "SellerStreet",
            "SellerDistrict",
            "SellerCity",
            "SellerCountry",
            "SellerPostalCode",
            "SellerAdditionalNo",
            "SellerVat",
            "SellerCr",
            "SellerPhone",
            "SellerEmail");

    /// <summary>The header tokens a header line may contain, shown as help text.</summary>
    public string HeaderTokensHelp { get; } = string.Join("  ", new[]
    {
        "SellerNameEn", "SellerNameAr", "SellerAddressEn", "SellerAddressAr", "SellerPhone",
        "SellerVatEn", "SellerVatAr", "SellerCrEn", "SellerCrAr", "SellerVat", "SellerCr",
        "SellerEmail", "SellerBuildingNo", "SellerStreet", "SellerDistrict", "SellerCity",
        "SellerPostalCode"
    }.Select(t => "{" + t + "}"));

    // ---------------------------------------------------------------- file lists

    /// <summary>
    /// Saved designs of the selected document type. Loaded per document type (see LoadDesignsAsync).
    /// </summary>
    public ObservableCollection<PrintDesignSummaryDto> Designs { get; } = [];

    /// <summary>Saved versions of the open design.</summary>
    public ObservableCollection<PrintDesignVersionDto> History { get; } = [];

    /// <summary>
    /// Chosen columns come first in design order, then unchosen palette columns. The Included flag
    /// and the row order are what SyncRowsIntoDesign writes back.
    /// </summary>
    public ObservableCollection<StudioColumnRow> ColumnRows { get; } = [];
    public ObservableCollection<StudioFieldRow> DocumentFieldRows { get; } = [];
    public ObservableCollection<StudioFieldRow> PartyFieldRows { get; } = [];
    public ObservableCollection<StudioFieldRow> SellerFieldRows { get; } = [];
    /// <summary>
    /// Holds the same HeaderLine objects as the design, so text edits apply in place. Adding,
    /// removing and reordering reach the design only through SyncRowsIntoDesign.
    /// </summary>
    public ObservableCollection<HeaderLine> HeaderLines { get; } = [];

    /// <summary>True when the open design is the print default of its document type.</summary>
    public bool IsEditingDefault => EditingId is { } id && Designs.Any(d => d.Id == id && d.IsDefault);

    /// <summary>True when the selected document type has a saved print default.</summary>
    public bool HasDefault => Designs.Any(d => d.IsDefault);

    /// <summary>
    /// Runs after the selected type has already changed and SelectedDesign still points at the old
    /// list. It reloads the list for the new type, then either goes back (declined discard),
    /// carries unsaved work over, opens the saved default, or falls back to a standard page.
    /// </summary>
    private async Task SwitchDocumentAsync(string documentType)
    {
        // Captured before any await, so an Import that bumps the counter meanwhile is noticed
        // below.
        int imports = _imports;
        // The shop's receipt language is fetched only on the first switch to the receipt type.
        if (documentType == "ThermalReceipt" && !_thermalLanguageLoaded)
        {
            _thermalLanguageLoaded = true;
            try
            {
                ThermalPreviewLanguage = await WindowsReceiptPrinter.GetThermalLanguageAsync(_settingsApi);
            }
            catch { /* the preview keeps the brand's default language */ }
        }

        // Loads the list for the new type; LoadDesignsAsync reads SelectedDocumentType.
        await LoadDesignsAsync();
        // An import made while this switch was waiting keeps its design.
        if (imports != _imports) return;

        // True only when moving between A4 and receipt models. Sales Invoice to Credit Note gives
        // false, Sales Invoice to Thermal Receipt gives true.
        bool kindChanged = (documentType == "ThermalReceipt") != _editingThermal;
        // Unsaved work cannot carry across models, so the user must agree to drop it.
        if (IsDirty && kindChanged && !ConfirmDiscard())
        {
            // Declined: the document type goes back to the one being edited and its work stays
            // open. The way back runs no switch of its own.
            _puttingBack = true;
            // Falls back to the current value when no previous type was recorded.
            SelectedDocumentType = _leftDocumentType ?? SelectedDocumentType;
            _puttingBack = false;
            // The list loaded above belongs to the abandoned type, so it is reloaded for the
            // restored one.
            await LoadDesignsAsync();
            SelectedDesign = Designs.FirstOrDefault(d => d.Id == EditingId);
            return;
        }
        // Same model and unsaved work: AdaptTo reshapes the design for the new type. The null id
        // makes it save as a new design of that type.
        if (IsDirty && !kindChanged)
        {
            // Unsaved work carries over to the new document type.
            Edit(DocumentDesigns.AdaptTo(Design, documentType), null, EditingName);
            // Clearing the baseline and raising the flag show the carried work as unsaved.
            _savedJson = "";
            IsDirty = true;
            return;
        }

        // No unsaved work comes along (none, or the user let it go), so the document type opens
        // its saved default if it has one.
        // Otherwise it falls back to the print service's design and then to the built-in page.
        var current = Designs.FirstOrDefault(d => d.IsDefault);
        // A saved default for this type wins over every built-in page.
        if (current != null)
        {
            await LoadDesignAsync(current.Id);
            return;
        }

        // Receipts have no print-service fallback; they start from the standard receipt and count
        // as saved.
        if (documentType == "ThermalReceipt")
        {
            EditThermal(ThermalDesign.Standard(), null, "Standard 80 mm");
            SelectedDesign = null;
            MarkSaved();
            return;
        }

        // The print service's current design for this type comes first, then the type's built-in
        // Standard page.
        var fallback = await _print.GetDesignAsync(documentType) ?? DocumentDesigns.StandardFor(documentType);
        Edit(fallback, null, fallback.Name);
        SelectedDesign = null;
        MarkSaved();
    }

    /// <summary>
    /// Opens the first type's default when one exists. Otherwise the constructor's Standard page
    /// becomes the saved baseline.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadDesignsAsync();
        var current = Designs.FirstOrDefault(d => d.IsDefault);
        if (current != null) await LoadDesignAsync(current.Id);
        else MarkSaved();
    }

    /// <summary>
    /// The list is replaced only on success, so a failed call leaves the previous list in place.
    /// </summary>
    private async Task LoadDesignsAsync()
    {
        try
        {
            var list = await _api.ListAsync(SelectedDocumentType.Key);
            Designs.Clear();
            foreach (var d in list) Designs.Add(d);
            // Both properties are derived from Designs and have no change notification of their
            // own.
            OnPropertyChanged(nameof(IsEditingDefault));
            OnPropertyChanged(nameof(HasDefault));
        }
        catch (Exception ex) { Status("Could not load the saved designs: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Chooses the model from the stored document type, not from the current selection. MarkSaved
    /// then sets the clean baseline.
    /// </summary>
    private async Task LoadDesignAsync(int id)
    {
        try
        {
            var saved = await _api.GetAsync(id);
            // A missing record refreshes the list, so the stale entry disappears.
            if (saved == null)
            {
                Status("That design no longer exists - it may have been deleted.", error: true);
                await LoadDesignsAsync();
                return;
            }
            if (saved.DocumentType == "ThermalReceipt")
                EditThermal(ThermalDesign.FromJson(saved.DefinitionJson), saved.Id, saved.Name);
            else
                Edit(InvoiceDesign.FromJson(saved.DefinitionJson), saved.Id, saved.Name);
            // Must follow Edit or EditThermal, so the baseline matches the design just opened.
            MarkSaved();
            SelectedDesign = Designs.FirstOrDefault(d => d.Id == saved.Id);
            // Keeps an open history panel in step with the newly opened design.
            if (IsHistoryOpen) await LoadHistoryAsync();
            Status(null);
        }
        catch (Exception ex) { Status("Could not open this design: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Leaves Design and the A4 row lists untouched, because those rows mirror only the A4 model.
    /// </summary>
    private void EditThermal(ThermalDesign newDesign, int? id, string name)
    {
        _editingThermal = true;
        Thermal = newDesign;
        EditingId = id;
        EditingName = name;
        // Forces a redraw for the new design.
        _renderedJson = "";
    }

    /// <summary>
    /// JSON of whichever model is live. Used for snapshots, preview keys and saving.
    /// </summary>
    private string CurrentJson() => _editingThermal ? Thermal.ToJson() : Design.ToJson();

    /// <summary>
    /// Rebuilds every row list from the new design and forces a redraw.
    /// </summary>
    private void Edit(InvoiceDesign newDesign, int? id, string name)
    {
        _editingThermal = false;
        Design = newDesign;
        EditingId = id;
        EditingName = name;
        RebuildRows();
        _renderedJson = "";
    }

    /// <summary>
    /// Syncs rows first, so the baseline includes pending row edits; otherwise the next tick would
    /// report them as changes.
    /// </summary>
    private void MarkSaved()
    {
        SyncRowsIntoDesign();
        _savedJson = Snapshot();
        IsDirty = false;
    }

    /// <summary>
    /// The newline separates name and JSON, so a rename alone changes the snapshot.
    /// </summary>
    private string Snapshot() => EditingName + "\n" + CurrentJson();

    /// <summary>
    /// Runs on every tick and after each name change.
    /// </summary>
    private void UpdateDirty() => IsDirty = _savedJson.Length > 0 && Snapshot() != _savedJson;

    /// <summary>
    /// Maps column keys to resource keys for the row captions.
    /// </summary>
    private static string ColumnLabel(string key) => key switch
    {
        "No" => "UI.Studio.Col.No",
        "ItemName" => "UI.Studio.Col.Item",
        "QtyDisplay" => "UI.Studio.Col.Qty",
        "UnitPriceDisplay" => "UI.Studio.Col.UnitPrice",
        "TaxableDisplay" => "UI.Studio.Col.Taxable",
        "VatPctDisplay" => "UI.Studio.Col.VatPct",
        "VatDisplay" => "UI.Studio.Col.Vat",
        "TotalDisplay" => "UI.Studio.Col.Total",
        "ItemCode" => "UI.Studio.Col.ItemCode",
        "Barcode" => "UI.Studio.Col.Barcode",
        "Unit" => "UI.Studio.Col.Unit",
        "QtyNumber" => "UI.Studio.Col.QtyNumber",
        "DiscountDisplay" => "UI.Studio.Col.Discount",
        "Reason" => "UI.Studio.Col.Reason",
        "EntryDate" => "UI.Studio.Col.EntryDate",
        "Reference" => "UI.Studio.Col.Reference",
        "Description" => "UI.Studio.Col.Description",
        "Debit" => "UI.Studio.Col.Debit",
        "Credit" => "UI.Studio.Col.Credit",
        "Balance" => "UI.Studio.Col.Balance",
        _ => key // an unknown key shows as itself
    };

    /// <summary>
    /// Unlisted keys build a resource key from the field key, so "SupplyDate" becomes
    /// "UI.Studio.Field.SupplyDate".
    /// </summary>
    private static string FieldLabel(string key) => key switch
    {
        "InvoiceNo" => "UI.Studio.Field.InvoiceNo",
        "DateDisplay" => "UI.Studio.Field.Date",
        "PaymentDisplay" => "UI.Studio.Field.Payment",
        "ReferenceDisplay" => "UI.Studio.Field.Reference",
        "PartyName" => "UI.Studio.Field.Name",
        "PartyVat" => "UI.Studio.Field.Vat",
        "PartyAddress" => "UI.Studio.Field.Address",
        "PartyPhone" => "UI.Studio.Field.Phone",
        _ => "UI.Studio.Field." + key
    };

    /// <summary>
    /// Regenerates every row list from Design; rows created by earlier calls are discarded.
    /// </summary>
    private void RebuildRows()
    {
        ColumnRows.Clear();
        foreach (var c in Design.Items.Columns)
            ColumnRows.Add(new StudioColumnRow(c, ColumnLabel(c.Key), true));
        // Adds palette columns whose key is not already in the design, unchecked and after the
        // chosen ones.
        foreach (var c in AllColumns().Where(s => Design.Items.Columns.All(d => d.Key != s.Key)))
            ColumnRows.Add(new StudioColumnRow(c, ColumnLabel(c.Key), false));

        // Same rule for each info block: chosen fields first and checked, then the rest of that
        // block's palette unchecked.
        void Fill(ObservableCollection<StudioFieldRow> rows, List<InfoField> chosen, List<InfoField> all)
        {
            rows.Clear();
            foreach (var f in chosen) rows.Add(new StudioFieldRow(f, FieldLabel(f.Key), true));
            foreach (var f in all.Where(m => chosen.All(c => c.Key != m.Key))) rows.Add(new StudioFieldRow(f, FieldLabel(f.Key), false));
        }
        Fill(DocumentFieldRows, Design.Info.DocumentFields, AllDocumentFields());
        Fill(PartyFieldRows, Design.Info.PartyFields, AllPartyFields());
        Fill(SellerFieldRows, Design.Info.SellerFields, AllSellerFields());

        // Header lines and signature slots are plain mirrors with no palette.
        HeaderLines.Clear();
        foreach (var line in Design.Header.Lines) HeaderLines.Add(line);
        SignatureSlots.Clear();
        foreach (var slot in Design.Footer.Signatures) SignatureSlots.Add(slot);
    }

    /// <summary>Column / field / line lists -> the design object (re-ordered, toggled in place).</summary>
    private void SyncRowsIntoDesign()
    {
        // Only checked rows survive, in on-screen order. Unchecked rows stay in the row lists so
        // they can be re-checked later.
        Design.Items.Columns = ColumnRows.Where(r => r.Included).Select(r => r.Column).ToList();
        Design.Info.DocumentFields = DocumentFieldRows.Where(r => r.Included).Select(r => r.Field).ToList();
        Design.Info.PartyFields = PartyFieldRows.Where(r => r.Included).Select(r => r.Field).ToList();
        Design.Info.SellerFields = SellerFieldRows.Where(r => r.Included).Select(r => r.Field).ToList();
        // Copies the collections into new lists, so later collection edits do not reach the design
        // until the next sync.
        Design.Header.Lines = [.. HeaderLines];
        Design.Footer.Signatures = [.. SignatureSlots];
    }

    /// <summary>
    /// "demo" or "latest". Changing it clears the rendered key so the preview redraws.
    /// </summary>
    [ObservableProperty]
    private StudioPreviewSource selectedPreviewSource;

    /// <summary>
    /// Moves a row one place toward the top.
    /// </summary>
    [RelayCommand]
    private void MoveUp(object? row) => Move(row, -1);

    /// <summary>
    /// Moves a row one place toward the bottom.
    /// </summary>
    [RelayCommand]
    private void MoveDown(object? row) => Move(row, 1);

    /// <summary>
    /// Finds the collection that owns the row. Field rows are checked against the document and
    /// seller lists, and anything else goes to the party list.
    /// </summary>
    private void Move(object? row, int delta)
    {
        switch (row)
        {
            // Column rows always belong to ColumnRows, so no membership check is needed.
            case StudioColumnRow c: bub(ColumnRows, c, delta); break;
            case StudioFieldRow f when DocumentFieldRows.Contains(f): bub(DocumentFieldRows, f, delta); break;
            case StudioFieldRow f when SellerFieldRows.Contains(f): bub(SellerFieldRows, f, delta); break;
            // A row missing from the party list gives index -1, and bub then does nothing.
            case StudioFieldRow f: bub(PartyFieldRows, f, delta); break;
            case HeaderLine l: bub(HeaderLines, l, delta); break;
        }
    }

    /// <summary>
    /// Moves an item by d places when the target index is inside the list. With 3 items, index 0
    /// and d = -1 gives j = -1, so nothing happens; index 1 and d = +1 moves it to 2.
    /// </summary>
    internal static void bub<T>(ObservableCollection<T> list, T item, int d)
    {
        int i = list.IndexOf(item), j = i + d;
        if (i < 0 || j < 0 || j >= list.Count) return;
        list.Move(i, j);
    }

    // ---------------------------------------------------------------- command bar

    [RelayCommand]
    private void AddHeaderLine() =>
        HeaderLines.Add(new HeaderLine { En = "", Ar = "", SizePt = 9 });

    /// <summary>
    /// Ignores null from an empty command parameter.
    /// </summary>
    [RelayCommand]
    private void RemoveHeaderLine(HeaderLine? line)
    {
        if (line != null) HeaderLines.Remove(line);
    }

    /// <summary>
    /// Reads the whole file before checking its size. On success it stores the image inline as
    /// Base64 in the design.
    /// </summary>
    [RelayCommand]
    private void ChooseBanner()
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true) return;
        var bytes = File.ReadAllBytes(dialog.FileName);
        // 2 * 1024 * 1024 = 2,097,152 bytes; larger files leave the design unchanged.
        if (bytes.Length > 2 * 1024 * 1024)
        {
            Status("That image is larger than 2 MB - use a smaller banner image.", error: true);
            return;
        }
        Design.Header.BannerImageBase64 = Convert.ToBase64String(bytes);
        // Choosing a banner also switches the header to the banner style.
        Design.Header.Style = HeaderStyle.Banner; // a chosen banner means the banner style
        // Mutating a nested object raises no notification, so Design is announced by hand to
        // refresh bindings.
        OnPropertyChanged(nameof(Design));
    }

    /// <summary>
    /// Removes the image only; the header style stays as it was.
    /// </summary>
    [RelayCommand]
    private void ClearBanner()
    {
        Design.Header.BannerImageBase64 = null;
        OnPropertyChanged(nameof(Design));
    }

    /// <summary>
    /// Enum value lists for the ribbon's combo boxes.
    /// </summary>
    public Array HeaderStyles { get; } = Enum.GetValues(typeof(HeaderStyle));
    public Array TitleStyles { get; } = Enum.GetValues(typeof(TitleStyle));
    public Array ColumnAligns { get; } = Enum.GetValues(typeof(ColumnAlign));
    public Array HeaderTextAligns { get; } = Enum.GetValues(typeof(HeaderTextAlign));
    public Array InfoStyles { get; } = Enum.GetValues(typeof(InfoStyle));
    public Array TotalsStyles { get; } = Enum.GetValues(typeof(TotalsStyle));
    public Array WordsLines { get; } = Enum.GetValues(typeof(WordsLine));
    public Array QrPlacements { get; } = Enum.GetValues(typeof(QrPlacement));

    /// <summary>Page preview choice: show the English and Arabic lines together (bilingual)
    /// or in a single language. Preview-only.</summary>
    [ObservableProperty]
    private bool previewBilingual =
        // The brand decides the default shown.
        AppBrand.IsArabian;

    // ------------------------------------------------------------ signature slots

    /// <summary>The signature row under the footer - one slot per role, each with its
    /// English and Arabic caption.</summary>
    public ObservableCollection<SignatureSlot> SignatureSlots { get; } = [];

    /// <summary>
    /// New slots start with generic English and Arabic captions.
    /// </summary>
    [RelayCommand]
    private void AddSignature() =>
        SignatureSlots.Add(new SignatureSlot { En = "Signature", Ar = "توقيع" });

    /// <summary>
    /// Ignores null from an empty command parameter.
    /// </summary>
    [RelayCommand]
    private void RemoveSignature(SignatureSlot? slot)
    {
        if (slot != null) SignatureSlots.Remove(slot);
    }

    // ------------------------------------------------------------ footer images

    [RelayCommand]
    private void ChooseExtraImage()
    {
        // Same flow as the banner, with a lower size limit.
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dialog.ShowDialog() != true) return;
        var bytes = File.ReadAllBytes(dialog.FileName);
        // 1,048,576 bytes is 1 MB.
        if (bytes.Length > 1_048_576)
        {
            Status("That image is larger than 1 MB - use a smaller picture.", error: true);
            return;
        }
        Design.Footer.ExtraImageBase64 = Convert.ToBase64String(bytes);
        OnPropertyChanged(nameof(Design));
    }

    /// <summary>
    /// Removes the footer picture and refreshes bindings.
    /// </summary>
    [RelayCommand]
    private void ClearExtraImage()
    {
        Design.Footer.ExtraImageBase64 = null;
        OnPropertyChanged(nameof(Design));
    }

    /// <summary>
    /// Each tick pulls the lists into the design, refreshes the unsaved flag and redraws
    /// the preview when the design or the preview language has changed.
    /// </summary>
    private void OnWatchTick()
    {
        // Order matters: rows go into the design first, so both the dirty check and the preview
        // key see the latest edits.
        SyncRowsIntoDesign();
        UpdateDirty();
        // The language is part of the key, so changing it redraws even when the design JSON is
        // unchanged.
        string key = CurrentJson() + "|" + ThermalPreviewLanguage;
        // Skips when nothing changed or a render is already running.
        if (key == _renderedJson || _rendering) return;
        _ = RenderPreviewAsync(key);
    }

    /// <summary>
    /// Drops cached sample data and forces a fresh render immediately.
    /// </summary>
    [RelayCommand]
    private Task RefreshPreviewAsync()
    {
        _latestSaleDocument = null; // re-read the shop's branding + newest sale
        _latestQuotationDocument = null;
        _thermalSample = null; // re-read the shop's thermal branding
        _renderedJson = ""; // force a redraw
        // Ignores _rendering and starts a render at once.
        return RenderPreviewAsync(CurrentJson() + "|" + ThermalPreviewLanguage);
    }

    /// <summary>
    /// Draws from the JSON inside the key rather than from the live design, so the stored
    /// _renderedJson matches what was drawn.
    /// </summary>
    private async Task RenderPreviewAsync(string key)
    {
        // Blocks tick-driven renders until the finally clause runs.
        _rendering = true;
        try
        {
            // The key is design plus preview language. Thermal previews use the receipt builder,
            // A4 previews use the FastReport render.
            var json = key[..key.LastIndexOf('|')];

            // Follows the live model, which can lag behind the selected document type during a
            // switch.
            if (_editingThermal)
            {
                var language = ThermalPreviewLanguage;
                // Sample data cached per language, fetched from the shop's settings on a miss.
                var sample = await GetThermalSampleAsync(language);
                (ThermalInvoiceHeaderDto header, List<ThermalInvoiceLineDto> lines, byte[]? logo) = sample;
                var thermalDesign = ThermalDesign.FromJson(json);

                // Image building runs off the UI thread; only the result is assigned back.
                var previewImage = await Task.Run(() =>
                {
                    // The same builder the receipt printer uses; the QR text is a preview placeholder.
                    using var bitmap = ThermalReceiptBuilder.BuildReceiptImage(
                        thermalDesign, language, header, lines, logo, "Preview QR - " + header.InvoiceNo);
                    return A4InvoicePrintService.ToBitmapSource(bitmap);
                });

                // Receipts are a single image, so there is no page count.
                PreviewImage = previewImage;
                PreviewPagesText = "";
                // Records what was drawn, so later ticks skip until something changes.
                _renderedJson = key;
                return;
            }

            // Uses the current preview source and document type.
            var document = await GetPreviewDocumentAsync();
            var (image, pages) = await Task.Run(() =>
            {
                // The report and every rendered page are disposed inside the task.
                using var report = InvoiceReportGenerator.Build(InvoiceDesign.FromJson(json), document);
                // The preview shows the first page only; a longer invoice says 1 / N.
                var rendered = A4InvoiceBuilder.Render(report, 80);
                try
                {
                    // Only the first page is converted; the page count still feeds the label.
                    return (A4InvoicePrintService.ToBitmapSource(rendered[0]), rendered.Count);
                }
                finally { foreach (var p in rendered) p.Dispose(); }
            });

            PreviewImage = image;
            // For example, 3 rendered pages give "1 / 3", and 1 page gives an empty label.
            PreviewPagesText = pages == 1 ? "" : $"1 / {pages}";
            _renderedJson = key;
        }
        catch (Exception ex)
        {
            // The failed key is still recorded, so the timer does not retry every half second
            // until the design or language changes.
            _renderedJson = key;
            Status("The preview could not be drawn: " + ex.Message, error: true);
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// The preview's sample data, by the chosen source. "latest" draws the shop's newest
    /// quotation or sale (read once; Refresh re-reads), falling back to the demo document.
    /// </summary>
    private async Task<InvoiceDocument> GetPreviewDocumentAsync()
    {
        // The quotation branch runs only for the "latest" source, the Quotation type and a
        // configured quotation client.
        if (SelectedPreviewSource.Key == "latest" && SelectedDocumentType.Key == "Quotation" && _quotationApi != null)
        {
            if (_latestQuotationDocument != null) return _latestQuotationDocument;
            try
            {
                // Searches the last 90 days and takes the first result returned.
                var quote = (await _quotationApi.SearchAsync(DateTime.Today.AddDays(-90), DateTime.Today, null)).FirstOrDefault();
                if (quote != null)
                {
                    _latestQuotationDocument = await _print.BuildQuotationDocumentAsync(quote.Id);
                    // The bilingual choice is fixed at build time; changing it clears this cache.
                    _latestQuotationDocument.Bilingual = PreviewBilingual;
                    return _latestQuotationDocument;
                }
                Status("No quotation in the last 90 days yet - showing the demo quotation.");
            }
            catch (Exception ex)
            {
                Status("Could not load the latest quotation, showing the demo: " + ex.Message, error: true);
            }
            // Every failure or empty result ends on the shared demo document.
            return _demoDocument ?? (_demoDocument = await BuildDemoAsync());
        }

        // Delivery notes reuse the sales search and then rewrite the title below.
        bool usesSalesDocument = SelectedDocumentType.Key is "SalesInvoice" or "DeliveryNote";
        if (SelectedPreviewSource.Key == "latest" && usesSalesDocument) // delivery notes preview the same posted sale
        {
            if (_latestSaleDocument != null) return _latestSaleDocument;
            try
            {
                // The end date is tomorrow, so today's sales fall inside the range.
                var invoices = await _salesApi.SearchInvoicesAsync(DateTime.Today.AddDays(-90), DateTime.Today.AddDays(1), null);
                // Prefers Completed invoices, newest date first and then highest id. If none is
                // Completed, it takes the newest of any status.
                var latest = invoices.Where(i => i.Status == "Completed").OrderByDescending(i => i.InvoiceDate)
                                     .ThenByDescending(i => i.Id).FirstOrDefault()
                          ?? invoices.OrderByDescending(i => i.InvoiceDate).FirstOrDefault();
                if (latest != null)
                {
                    _latestSaleDocument = await _print.BuildSalesDocumentAsync(latest.Id);
                    _latestSaleDocument.Bilingual = PreviewBilingual;
                    // A delivery note gets its own title, no QR payload and an empty status line.
                    if (SelectedDocumentType.Key == "DeliveryNote")
                    {
                        (_latestSaleDocument.Values["TitleEn"], _latestSaleDocument.Values["TitleAr"]) = DocumentDesigns.Title("DeliveryNote");
                        _latestSaleDocument.QrPayload = null;
                        _latestSaleDocument.Values["ZatcaStatusLine"] = "";
                    }
                    return _latestSaleDocument;
                }
                Status("No sale in the last 90 days yet - showing the demo invoice.");
            }
            catch (Exception ex)
            {
                Status("Could not load the latest sale, showing the demo invoice: " + ex.Message, error: true);
            }
        }
        // Any other type or source uses the demo document, built once and cached.
        return _demoDocument ?? (_demoDocument = await BuildDemoAsync());
    }

    /// <summary>
    /// Builds receipt sample data from the shop settings, keeping whatever values were read before
    /// any failure.
    /// </summary>
    private async Task<(ThermalInvoiceHeaderDto Header, List<ThermalInvoiceLineDto> Lines, byte[]? Logo)> GetThermalSampleAsync(ThermalLanguage language)
    {
        // The cache is valid only for the same language; switching language rebuilds it.
        if (_thermalSample.HasValue && _thermalSampleLanguage == language)
            return _thermalSample.Value;

        string? nameEn = null, nameAr = null, address = null, phone = null, footer = null, vat = null, cr = null;
        // Used when the setting is missing or the read fails.
        var currency = "SAR";
        byte[]? logo = null;

        try
        {
            nameEn = await _settingsApi.GetValueAsync("General.BusinessName");
            // Urdu receipts use the Urdu business name; every other language uses the Arabic one.
            nameAr = await _settingsApi.GetValueAsync(language == ThermalLanguage.Urdu
                ? "General.BusinessNameUrdu"
                : "General.BusinessNameArabic");
            address = await _settingsApi.GetValueAsync(language switch
            {
                ThermalLanguage.Arabic => "General.BusinessAddressArabic",
                ThermalLanguage.Urdu => "General.BusinessAddressUrdu",
                _ => "General.BusinessAddress"
            });
            // Falls back to the plain address when the language-specific address is blank.
            if (string.IsNullOrWhiteSpace(address))
                address = await _settingsApi.GetValueAsync("General.BusinessAddress");
            phone = await _settingsApi.GetValueAsync("General.BusinessPhone");
            footer = await _settingsApi.GetValueAsync("General.ReceiptFooterText");
            currency = await _settingsApi.GetValueAsync("General.CurrencySymbol") ?? currency;

            string? logoUri = null;
            // The logo is used only when the include-logo setting is exactly "true".
            if (await _settingsApi.GetValueAsync("General.IncludeLogoOnInvoice") == "true")
                logoUri = await _settingsApi.GetValueAsync("General.LogoBase64");
            if (!string.IsNullOrWhiteSpace(logoUri))
            {
                // Takes the text after the first comma of a data URI, so
                // "data:image/png;base64,AAAA" yields "AAAA". No comma, or a comma at index 0,
                // means no logo.
                int comma = logoUri.IndexOf(',');
                if (comma > 0) logo = Convert.FromBase64String(logoUri[(comma + 1)..]);
            }

            // VAT and CR numbers come from the Zatca settings when that client exists.
            if (_zatcaApi is not null)
            {
                var zatca = await _zatcaApi.GetSettingsAsync();
                if (zatca is not null)
                {
                    vat = zatca.Vat;
                    cr = zatca.Crn;
                }
            }
        }
        catch { /* the sample falls back to the built-in labels */ }

        // Labels the shop has not set are filled by SampleReceipt.
        var (header, lines) = WindowsReceiptPrinter.SampleReceipt(
            language, currency, nameEn, nameAr, address, phone, footer, vat, cr);
        // Cached together with its language for the next call.
        _thermalSample = (header, lines, logo);
        _thermalSampleLanguage = language;
        return _thermalSample.Value;
    }

    /// <summary>
    /// Unlike the receipt sample, this reads the logo without checking the include-logo setting.
    /// </summary>
    private async Task<InvoiceDocument> BuildDemoAsync()
    {
        // Shop logo, name and currency - read only: design previews never write data.
        byte[]? logo = null; string? nameEn = null; string? nameAr = null; string? email = null;
        string currency = "SAR";
        try
        {
            nameEn = await _settingsApi.GetValueAsync("General.BusinessName");
            email = await _settingsApi.GetValueAsync("General.BusinessEmail");
            nameAr = await _settingsApi.GetValueAsync("General.BusinessNameArabic");
            currency = await _settingsApi.GetValueAsync("General.CurrencySymbol") ?? currency;
            var logoUri = await _settingsApi.GetValueAsync("General.LogoBase64");
            if (!string.IsNullOrWhiteSpace(logoUri))
            {
                int comma = logoUri.IndexOf(',');
                if (comma > 0) logo = Convert.FromBase64String(logoUri[(comma + 1)..]);
            }
        }
        catch { /* preview keeps the built-in demo values */ }
        // The demo content follows the selected document type and the bilingual choice.
        return InvoiceDocument.DemoFor(SelectedDocumentType.Key, PreviewBilingual, logo, nameEn, nameAr, currency, email);
    }

    // ------------------------------------------------------------------ actions

    [RelayCommand]
    private async Task OpenDesignAsync(PrintDesignSummaryDto? summary)
    {
        // Reopening the design already being edited does nothing.
        if (summary == null || summary.Id == EditingId) return;
        // On a declined discard, the list selection is put back on the open design.
        if (!ConfirmDiscard())
        {
            SelectedDesign = Designs.FirstOrDefault(d => d.Id == EditingId);
            return;
        }
        // Loads the design and makes it the new clean baseline.
        await LoadDesignAsync(summary.Id);
    }

    /// <summary>
    /// Replaces the open design with a sample adapted to the selected document type.
    /// </summary>
    [RelayCommand]
    private void NewFromSample(InvoiceDesignSample? sample)
    {
        if (sample == null || !ConfirmDiscard()) return;
        // AdaptTo reshapes the sample for the current document type.
        var next = DocumentDesigns.AdaptTo(sample.Create(), SelectedDocumentType.Key);
        Edit(next, null, next.Name);
        SelectedDesign = null;
        _savedJson = ""; // every sample is worth saving
        IsDirty = true;
        Status("Started from the \"" + sample.Name + "\" sample - change what you need, then Save.");
    }

    /// <summary>
    /// Receipt samples fill the whole thermal model and need no adapting.
    /// </summary>
    [RelayCommand]
    private void NewFromThermalSample(ThermalSampleItem? sample)
    {
        if (sample == null || !ConfirmDiscard()) return;
        var design = sample.Create();
        EditThermal(design, null, design.Name);
        SelectedDesign = null;
        _savedJson = "";
        IsDirty = true;
        Status("Started from the \"" + sample.Name + "\" sample - change what you need, then Save.");
    }

    /// <summary>
    /// Keeps the content, drops the id, and appends " (copy)" to the name, so Save creates a new
    /// record.
    /// </summary>
    [RelayCommand]
    private void Duplicate()
    {
        if (_editingThermal)
        {
            // The JSON round trip gives an independent deep copy of the receipt.
            EditThermal(ThermalDesign.FromJson(Thermal.ToJson()), null, EditingName + " (copy)");
            SelectedDesign = null;
            _savedJson = "";
            IsDirty = true;
            Status("This is now a copy - Save to keep it as a separate design.");
            return;
        }
        // Row edits are synced first, so they travel into the copy.
        SyncRowsIntoDesign();
        var copy = InvoiceDesign.FromJson(Design.ToJson());
        Edit(copy, null, EditingName + " (copy)");
        SelectedDesign = null;
        _savedJson = ""; // a copy always becomes a new design on save
        IsDirty = true;
        Status("This is now a copy - Save to keep it as a separate design.");
    }

    /// <summary>
    /// Syncs rows, writes the trimmed name into the model, saves, then takes the returned id as the
    /// new clean baseline.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // A new design needs the add permission; an existing one needs the edit permission.
        if (EditingId == null ? !_permissions.CanAdd(PermissionModule.UIDesigner) : !_permissions.CanEdit(PermissionModule.UIDesigner))
        {
            Status("You don't have permission to save invoice designs.", error: true);
            return;
        }
        // A blank name blocks the save.
        if (string.IsNullOrWhiteSpace(EditingName))
        {
            Status("Give the design a name.", error: true);
            return;
        }
        IsBusy = true;
        try
        {
            SyncRowsIntoDesign();
            // The trimmed name goes into the model so the saved JSON matches the record's name.
            if (_editingThermal) Thermal.Name = EditingName.Trim();
            else Design.Name = EditingName.Trim();
            // Receipts always save under ThermalReceipt, whatever the selected type.
            var docType = _editingThermal ? "ThermalReceipt" : SelectedDocumentType.Key;
            // A null EditingId creates a record; otherwise the record is updated. Either way the
            // call returns its id.
            var id = await _api.SaveAsync(new SavePrintDesignDto(EditingId, EditingName.Trim(), docType, CurrentJson()));
            EditingId = id;
            MarkSaved();
            // The list is reloaded so the new or renamed entry and its default flag appear.
            await LoadDesignsAsync();
            SelectedDesign = Designs.FirstOrDefault(d => d.Id == id);
            if (IsHistoryOpen) await LoadHistoryAsync();
            // The message depends on whether this design is already the type's default.
            Status(IsEditingDefault
                ? "Saved - invoices print with this design from now on."
                : "Saved. Press \"Use for printing\" to make invoices print with it.");
        }
        catch (Exception ex) { Status("Could not save: " + ex.Message, error: true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Makes the open design the print default of its type.
    /// </summary>
    [RelayCommand]
    private async Task SetDefaultAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.UIDesigner))
        {
            Status("You don't have permission to choose which design prints.", error: true);
            return;
        }
        // Only a saved, unchanged design can become the default.
        if (EditingId == null || IsDirty)
        {
            Status("Save the design first, then choose it for printing.", error: true);
            return;
        }
        try
        {
            // The list is reloaded afterwards so IsEditingDefault and HasDefault follow the
            // server.
            await _api.SetDefaultAsync(EditingId.Value);
            await LoadDesignsAsync();
            Status("\"" + EditingName + "\" is now what this document prints with.");
        }
        catch (Exception ex) { Status("Could not change the printing design: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Clears the selected type's default, so printing falls back to the built-in layout.
    /// </summary>
    [RelayCommand]
    private async Task UseStandardAsync()
    {
        if (!_permissions.CanEdit(PermissionModule.UIDesigner))
        {
            Status("You don't have permission to choose which design prints.", error: true);
            return;
        }
        try
        {
            await _api.ClearDefaultAsync(SelectedDocumentType.Key);
            await LoadDesignsAsync();
            Status(IsThermal
                ? "Receipts print with the built-in receipt again."
                : "This document prints with the shop's sales invoice design (or the built-in Standard) again.");
        }
        catch (Exception ex) { Status("Could not change the printing design: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Deletes the open design after confirmation, then opens the type's standard page as a clean,
    /// unsaved design.
    /// </summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (EditingId == null) return;
        if (!_permissions.CanDelete(PermissionModule.UIDesigner))
        {
            Status("You don't have permission to delete invoice designs.", error: true);
            return;
        }
        // The warning is stronger when the design is the current print default.
        if (AppDialog.Show(IsEditingDefault
            ? "Delete \"" + EditingName + "\"? Invoices will print with the built-in Standard design until another design is chosen."
            : "Delete \"" + EditingName + "\"?",
            "Delete design", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _api.DeleteAsync(EditingId.Value);
            await LoadDesignsAsync();
            // The editor then shows the type's standard page with no id.
            ResetToStandard();
            MarkSaved();
            Status("Design deleted.");
        }
        catch (Exception ex) { Status("Could not delete: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Reloads the saved design, or for an unsaved one goes back to the standard page.
    /// </summary>
    [RelayCommand]
    private async Task RevertAsync()
    {
        if (EditingId is { } id) await LoadDesignAsync(id);
        else { ResetToStandard(); MarkSaved(); }
    }

    /// <summary>Back to the selected document's own built-in page.</summary>
    private void ResetToStandard()
    {
        // Follows the selected document type (IsThermal), not the live model.
        if (IsThermal)
            EditThermal(ThermalDesign.Standard(), null, "Standard 80 mm");
        else
            Edit(DocumentDesigns.StandardFor(SelectedDocumentType.Key), null, "Standard");
    }

    /// <summary>
    /// Returns true without asking when there are no unsaved changes.
    /// </summary>
    private bool ConfirmDiscard() =>
        !IsDirty || AppDialog.Show(
            "Your changes to this design are not saved. Discard them?",
            "Unsaved changes",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    // ---------------------------------------------------------------- versions

    [RelayCommand]
    private async Task ToggleHistoryAsync()
    {
        // The list loads only when the panel opens.
        IsHistoryOpen = !IsHistoryOpen;
        if (IsHistoryOpen) await LoadHistoryAsync();
    }

    /// <summary>
    /// Cleared first, so a design with no id shows an empty history.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        History.Clear();
        if (EditingId is not { } id) return;
        try
        {
            foreach (var v in await _api.GetHistoryAsync(id)) History.Add(v);
        }
        catch (Exception ex) { Status("Could not load the history: " + ex.Message, error: true); }
    }

    [RelayCommand]
    private async Task RestoreVersionAsync(PrintDesignVersionDto? version)
    {
        // Needs a saved design and a version other than the current one.
        if (version == null || EditingId is not { } id || version.IsCurrent) return;
        if (!_permissions.CanEdit(PermissionModule.UIDesigner))
        {
            Status("You don't have permission to save invoice designs.", error: true);
            return;
        }
        // The restore adds a new newest version instead of rewriting the history.
        if (AppDialog.Show($"Put version {version.Version} back? It is saved as the newest version - nothing in the history is lost.",
            "Restore version", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The server restores first; the design is then reopened and the list refreshed.
            await _api.RestoreVersionAsync(id, version.Version);
            await LoadDesignAsync(id); // open the restored version
            await LoadDesignsAsync();
            Status($"Version {version.Version} restored.");
        }
        catch (Exception ex) { Status("Could not restore: " + ex.Message, error: true); }
    }

    // ------------------------------------------------------------ import / export

    [RelayCommand]
    private async Task ExportAsync()
    {
        // Rows are synced before the name and design are read for the file.
        SyncRowsIntoDesign();
        // The file name comes from the design name through MakeFileName.
        var dialog = new SaveFileDialog
        {
            Filter = "Invoice design (*.bqinvoice)|*.bqinvoice",
            FileName = MakeFileName(EditingName) + ".bqinvoice"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Receipt packages carry the design JSON and a PNG of the sample receipt.
            if (_editingThermal)
            {
                // A receipt package carries the design and a rendered picture of the receipt.
                var thermalJson = Thermal.ToJson();
                // The picture uses the current preview language and its sample data.
                var language = ThermalPreviewLanguage;
                var sample = await GetThermalSampleAsync(language);
                (ThermalInvoiceHeaderDto header, List<ThermalInvoiceLineDto> lines, byte[]? logo) = sample;
                // The receipt is drawn and PNG-encoded off the UI thread.
                var png = await Task.Run(() =>
                {
                    using var bitmap = ThermalReceiptBuilder.BuildReceiptImage(
                        ThermalDesign.FromJson(thermalJson), language, header, lines, logo, "Preview");
                    using var ms = new MemoryStream();
                    bitmap.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                });
                // The receipt is written from its JSON under the ThermalReceipt type.
                var thermalBytes = InvoiceDesignPackage.Write(thermalJson, EditingName.Trim(),
                    "ThermalReceipt", png, "QuadeLia");
                await File.WriteAllBytesAsync(dialog.FileName, thermalBytes);
                Status("Exported to " + dialog.FileName);
                return;
            }
            // The A4 picture uses the same sample document as the preview.
            var json = Design.ToJson();
            var document = await GetPreviewDocumentAsync();
            // Only the first page is kept, and every rendered page is disposed.
            var pngBytes = await Task.Run(() =>
            {
                using var report = InvoiceReportGenerator.Build(InvoiceDesign.FromJson(json), document);
                // The package carries a picture of the first page.
                var pages = A4InvoiceBuilder.Render(report, 60);
                try
                {
                    using var ms = new MemoryStream();
                    pages[0].Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
                finally { foreach (var p in pages) p.Dispose(); }
            });
            // The A4 package stores the design, the trimmed name, the type and the picture.
            var bytes = InvoiceDesignPackage.Write(
                InvoiceDesign.FromJson(json), EditingName.Trim(), SelectedDocumentType.Key, pngBytes, "QuadeLia");
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            Status("Exported to " + dialog.FileName);
        }
        catch (Exception ex) { Status("Could not export: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Reads a package, switches to its document type when needed, and opens it as an unsaved new
    /// design.
    /// </summary>
    [RelayCommand]
    private void Import()
    {
        // Asked before the file dialog, so cancelling never loses work.
        if (!ConfirmDiscard()) return;
        var dialog = new OpenFileDialog { Filter = "Invoice design (*.bqinvoice)|*.bqinvoice" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A failed read goes to the catch below, leaving the current design in place.
            var contents = InvoiceDesignPackage.Read(File.ReadAllBytes(dialog.FileName));
            // The package carries its own document type - switch to it so the imported page
            // is that document's design and it saves under the right print path.
            var matched = DocumentTypes.FirstOrDefault(t => t.Key == contents.DocumentType);
            // An unknown document type leaves the current type selected.
            if (matched != null && matched != SelectedDocumentType)
            {
                // Clearing the dirty state first stops the switch from asking about discarding
                // work.
                _savedJson = "";
                IsDirty = false;
                // The Changed hook starts SwitchDocumentAsync, which records the counter before
                // the increment below. After its await it sees the change and returns, leaving the
                // imported design in place.
                SelectedDocumentType = matched;
                _imports++;
            }
            // The package's own thermal flag decides which model opens.
            if (contents.IsThermal)
            {
                EditThermal(ThermalDesign.FromJson(contents.DesignJson), null, contents.Name);
            }
            else
            {
                Edit(contents.Design, null, contents.Name);
            }
            // No id and an empty baseline: the import is new work until saved.
            SelectedDesign = null;
            _savedJson = ""; // an imported file is worth saving to the shop
            IsDirty = true;
            Status("Imported \"" + contents.Name + "\" - check the preview, then Save to add it to this shop.");
        }
        catch (Exception ex) { Status("Could not import: " + ex.Message, error: true); }
    }

    /// <summary>
    /// Swaps each character that is not allowed in file names for '-', then trims. A blank name
    /// becomes "invoice-design".
    /// </summary>
    private static string MakeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((string.IsNullOrWhiteSpace(name) ? "invoice-design" : name)
            .Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        return safe.Trim();
    }

    /// <summary>
    /// A null message clears the status; the error flag defaults to false.
    /// </summary>
    private void Status(string? message, bool error = false)
    {
        StatusMessage = message;
        IsError = error;
    }

    /// <summary>
    /// Restarts the watcher after Pause.
    /// </summary>
    public void Resume() => _watch.Start();

    /// <summary>
    /// Stops the watcher, so no ticks, dirty checks or renders happen while paused.
    /// </summary>
    public void Pause() => _watch.Stop();

    /// <summary>
    /// Stops the timer; nothing else is released.
    /// </summary>
    public void Dispose() => _watch.Stop();

    /// <summary>
    /// The shop's 80 mm receipt model - the page ribbon edits it when the selected
    /// document type is "80 mm thermal receipt" (IsThermal). Save stores a plain
    /// ThermalDesign payload under ThermalReceipt.
    /// </summary>
    [ObservableProperty]
    private ThermalDesign thermal = ThermalDesign.Standard();

    /// <summary>
    /// Language used by the thermal preview. This is local-only: changing it never saves
    /// or changes the shop's permanent default.
    /// </summary>
    [ObservableProperty]
    private ThermalLanguage thermalPreviewLanguage =
        AppBrand.IsArabian ? ThermalLanguage.Arabic : ThermalLanguage.English;

    /// <summary>Receipt paper widths the designer offers - 80 mm and 58 mm.</summary>
    public IReadOnlyList<int> PaperWidths { get; } = [80, 58];
    /// <summary>Receipt item-block presets.</summary>
    public Array ThermalItemsStyles { get; } = Enum.GetValues(typeof(ThermalItemsStyle));
    /// <summary>Receipt language modes.</summary>
    public Array ThermalLanguages { get; } = Enum.GetValues(typeof(ThermalLanguage));

    /// <summary>
    /// Starting points for a new 80 mm receipt - each pick fills the whole thermal model.
    /// </summary>
    public IReadOnlyList<ThermalSampleItem> ThermalSamples { get; } =
        ThermalDesign.Samples.Select(s => new ThermalSampleItem(s.Item1, s.Item2, s.Item3)).ToList();

    /// <summary>
    /// The preview redraws in the new language on the next tick.
    /// </summary>
    partial void OnThermalPreviewLanguageChanged(ThermalLanguage value) => _renderedJson = "";

    /// <summary>Remembers the document type being left, so a declined switch can go back to it.</summary>
    partial void OnSelectedDocumentTypeChanging(StudioDocumentType? oldValue, StudioDocumentType newValue) =>
        _leftDocumentType = oldValue;

    /// <summary>
    /// Clears every cache tied to the old type before the switch runs.
    /// </summary>
    partial void OnSelectedDocumentTypeChanged(StudioDocumentType value)
    {
        OnPropertyChanged(nameof(IsThermal));
        OnPropertyChanged(nameof(IsNotThermal));
        _demoDocument = null;
        _latestSaleDocument = null;
        _latestQuotationDocument = null;
        _renderedJson = "";
        // A put-back after a declined switch skips this, so it does not trigger a switch of its
        // own.
        if (!_puttingBack) _ = SwitchDocumentAsync(value.Key);
    }

    /// <summary>
    /// The next tick redraws with the other data source.
    /// </summary>
    partial void OnSelectedPreviewSourceChanged(StudioPreviewSource value) => _renderedJson = "";

    /// <summary>
    /// IsEditingDefault depends on EditingId.
    /// </summary>
    partial void OnEditingIdChanged(int? value) => OnPropertyChanged(nameof(IsEditingDefault));

    /// <summary>
    /// A rename updates the unsaved flag without waiting for the timer.
    /// </summary>
    partial void OnEditingNameChanged(string value) => UpdateDirty();

    /// <summary>
    /// Cached documents carry their bilingual flag from build time, so all of them are rebuilt.
    /// </summary>
    partial void OnPreviewBilingualChanged(bool value)
    {
        _demoDocument = null;
        _latestSaleDocument = null;
        _latestQuotationDocument = null;
        _renderedJson = "";
    }
}
