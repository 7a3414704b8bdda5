namespace RetailPOS.Reporting.Designs;

/// <summary>
/// What goes at the <b>bottom of the sheet</b>, per design: bank details, terms, signatures,
/// a closing line, an optional extra image and the footer switches.
///
/// <para>Texts come in pairs: <i>Text</i> (English) and <i>Text (Arabic)</i>.</para>
/// </summary>
public sealed class FooterOptions
{
    public string BankDetailsEn { get; set; } = "";
    public string BankDetailsAr { get; set; } = "";
    public string TermsEn { get; set; } = "";
    public string TermsAr { get; set; } = "";

    /// <summary>The signature lines, one <see cref="SignatureSlot"/> each.</summary>
    public List<SignatureSlot> Signatures { get; set; } = new();

    /// <summary>
    /// The computer-generated note and the printed-at time are both off unless a design turns them
    /// on.
    /// </summary>
    public bool ShowComputerGenerated { get; set; } = false;
    public bool ShowPrintedAt { get; set; } = false;

    /// <summary>An optional closing line, e.g. a returns policy or "Thank you for shopping with us".</summary>
    public string BottomLineEn { get; set; } = "";
    /// <summary>
    /// The Arabic closing line is the pair of BottomLineEn, kept apart so each language is edited
    /// on its own.
    /// </summary>
    public string BottomLineAr { get; set; } = "";

    /// <summary>An optional extra image under the footer, as bare base64 PNG, with its size in pixels.</summary>
    public string? ExtraImageBase64 { get; set; }
    /// <summary>
    /// The width and height are used only when ExtraImageBase64 holds an image; the defaults give
    /// 120 by 60 pixels.
    /// </summary>
    public double ExtraImageWidthPx { get; set; } = 120;
    public double ExtraImageHeightPx { get; set; } = 60;

    /// <summary>Whether the notes are shown under the items table.</summary>
    public bool ShowNotes { get; set; } = true;

    /// <summary>Whether the footer's text pairs are shown.</summary>
    public bool ShowFooterText { get; set; } = true;
    /// <summary>
    /// The software line is shown by default and is switched separately from ShowFooterText.
    /// </summary>
    public bool ShowSoftwareLine { get; set; } = true;

    /// <summary>Whether the page numbers are shown on every sheet. Default <b>on</b>.</summary>
    public bool ShowPageNumbers { get; set; } = true;
}
