/*
 * Holds one thermal receipt layout as settable properties with defaults, offers ready-made sample
 * layouts, and converts a layout to and from JSON. Each sample factory builds a fresh instance and
 * overrides a few defaults, so changes to one instance never reach a sample or another caller.
 * EffectivePaperWidthMm collapses any width to 58 or 80: a width of 70 gives 80, and 69 gives 58.
 * ToJson and FromJson share one options object, so a saved file reads back with the same key names
 * and enum spelling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetailPOS.Reporting.Designs;

/// <summary>
/// One saved thermal receipt layout. Pure data - round-tripped as JSON.
///
/// Only ADDITIVE, OPTIONAL knobs live here; structural changes go through
/// <see cref="SchemaVersion"/>.
/// </summary>
public sealed class ThermalDesign
{
  /// <summary>
  /// A file that lacks this key still reads back as 1, because the initializer runs before the JSON
  /// values are applied.
  /// </summary>
  public int SchemaVersion { get; set; } = 1;
  public string Name { get; set; } = "Standard 80 mm";

  // --- Paper & typography -------------------------------------------------
  public int PaperWidthMm { get; set; } = 80;
  /// <summary>
  /// Paper saver lowers this to 2, the only sample that changes the margin.
  /// </summary>
  public double MarginMm { get; set; } = 3;
  public string FontEn { get; set; } = "Segoe UI";
  public string FontAr { get; set; } = "Tahoma";
  /// <summary>
  /// The samples range this from 0.9 (Compact and Paper saver) to 1.1 (Big total).
  /// </summary>
  public double TextScale { get; set; } = 1.0;

  // --- Logo ---------------------------------------------------------------
  public bool ShowLogo { get; set; } = true;
  public double LogoHeightPx { get; set; } = 65;

  // --- Header -------------------------------------------------------------
  public double BusinessNameSizePt { get; set; } = 13;
  public bool ShowSecondaryName { get; set; } = true;
  public bool ShowAddress { get; set; } = true;
  public bool ShowPhone { get; set; } = true;
  public bool ShowTaxId { get; set; } = true;
  /// <summary>
  /// An empty string is still written to JSON, since only null values are skipped on writing.
  /// </summary>
  public string ExtraHeaderLine { get; set; } = "";

  // --- Invoice info -------------------------------------------------------
  public bool ShowTitle { get; set; } = true;
  public bool ShowInvoiceNo { get; set; } = true;
  public bool ShowDate { get; set; } = true;
  public bool ShowCustomer { get; set; } = true;
  public bool ShowPaymentMode { get; set; } = true;

  // --- Items --------------------------------------------------------------
  public ThermalItemsStyle ItemsStyle { get; set; }
  /// <summary>
  /// With no initializer this starts at the enum's zero value; only the Compact sample sets
  /// TwoLine.
  /// </summary>
  public bool ShowUnitPrice { get; set; } = true;
  public bool ShowSubTotal { get; set; } = true;

  // --- Totals -------------------------------------------------------------
  public bool ShowDiscount { get; set; } = true;
  public bool ShowVat { get; set; } = true;
  public bool ShowPaid { get; set; } = true;
  public bool ShowChange { get; set; } = true;
  /// <summary>
  /// Big total raises this to 16, matching its shop-name size.
  /// </summary>
  public double GrandTotalSizePt { get; set; } = 12;

  // --- QR -----------------------------------------------------------------
  public bool ShowQr { get; set; } = true;
  /// <summary>
  /// Compact lowers this to 110 and Paper saver to 100.
  /// </summary>
  public double QrSizePx { get; set; } = 124;
  public bool ShowQrCaption { get; set; } = true;

  // --- Footer -------------------------------------------------------------
  public bool ShowFooterText { get; set; } = true;
  /// <summary>
  /// Like ExtraHeaderLine, this stays in the JSON as an empty string rather than being dropped.
  /// </summary>
  public string ExtraFooterLine { get; set; } = "";
  public bool ShowSoftwareLine { get; set; } = true;

  // ----------------------------------------------------------------------

  /// <summary>The shipped starting point.</summary>
  public static ThermalDesign Standard() => new();

  /// <summary>The ready-made designs the designer's "Sample" picker offers - a consistent receipt look a shop can start from and tweak.</summary>
  public static IReadOnlyList<(string Name, string Description, Func<ThermalDesign> Create)> Samples { get; } =
  [
    ("Standard 80 mm", "Everything the built-in receipt prints, on 80 mm paper.", () => new()),
    ("Compact 58 mm", "For 58 mm printers: item name on its own line, smaller text.",
      () => new() { Name = "Compact 58 mm", PaperWidthMm = 58, ItemsStyle = ThermalItemsStyle.TwoLine, TextScale = 0.9, LogoHeightPx = 50, QrSizePx = 110 }),
    ("Big total", "Large shop name and grand total - easy to read at the counter.",
      () => new() { Name = "Big total", BusinessNameSizePt = 16, GrandTotalSizePt = 16, TextScale = 1.1 }),
    ("Paper saver", "Fewer lines: no address, phone, change or software line, smaller QR.",
      () => new()
      {
        Name = "Paper saver",
        ShowAddress = false, ShowPhone = false, ShowChange = false, ShowSoftwareLine = false,
        ShowSecondaryName = false, QrSizePx = 100, TextScale = 0.9, MarginMm = 2
      }),
  ];

  /// <summary>The paper width the renderer lays out by: anything over 69 mm reads as 80 mm.</summary>
  [JsonIgnore]
  public int EffectivePaperWidthMm => PaperWidthMm > 69 ? 80 : 58;

  // ---------------------------------------------------------------------
  // JSON round-trip. An empty file is surfaced to the caller as an error.

  private static readonly JsonSerializerOptions Options = new()
  {
    WriteIndented = true,
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = { new JsonStringEnumConverter() }
  };

  /// <summary>
  /// Writes indented camelCase keys and enum names as text; EffectivePaperWidthMm is left out
  /// because of its JsonIgnore attribute.
  /// </summary>
  public string ToJson() => JsonSerializer.Serialize(this, Options);

  /// <summary>
  /// Keys not present keep their initializer defaults, and key matching is case-sensitive, so keys
  /// must be camelCase as ToJson writes them. A file holding the JSON literal null deserializes to
  /// null and becomes an InvalidDataException here.
  /// </summary>
  public static ThermalDesign FromJson(string json) =>
    JsonSerializer.Deserialize<ThermalDesign>(json, Options)
    ?? throw new InvalidDataException("The design file is empty.");
}
