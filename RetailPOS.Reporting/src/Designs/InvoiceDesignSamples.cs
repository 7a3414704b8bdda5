using System.Collections.Generic;

namespace RetailPOS.Reporting.Designs;

#if LEGACY_DUPLICATE // InvoiceDesignSample.cs declares the sample record (Key, Name, Description, Create) the studio uses.
/// <summary>The ready-made invoice designs the print-design studio can start from.</summary>
public sealed class InvoiceDesignSample(string id, string name, string description, System.Func<InvoiceDesign> build)
{
    /// <summary>The stored key of the sample.</summary>
    public string Id { get; } = id;
    /// <summary>The name shown next to the sample.</summary>
    public string Name { get; } = name;
    /// <summary>A short description of the look.</summary>
    public string Description { get; } = description;
    /// <summary>
    /// The factory runs on every Build call. Each sample either calls InvoiceDesign.Standard or
    /// Ruled, which start a new object, so an owner's edits to one built design never reach the
    /// sample or any other copy.
    /// </summary>
    private readonly System.Func<InvoiceDesign> build = build;
    /// <summary>Makes a fresh copy of the design this sample describes.</summary>
    public InvoiceDesign Build() => build();
}
#endif

/// <summary>
/// The library's own starter designs. Every one is a complete <see cref="InvoiceDesign"/>, so
/// the studio can open it, show it and let the owner change anything afterwards.
/// </summary>
public static class InvoiceDesignSamples
{
    /// <summary>Every sample, the first one being the look the program prints by default.</summary>
    public static IReadOnlyList<InvoiceDesignSample> All => samples;

    // A ruled, bilingual layout: black text, grey panels, no zebra rows,
    // English text on the left and Arabic text on the right.
    private static InvoiceDesign Ruled(string name)
    {
        // Starts from Standard, so anything this method does not set keeps the Standard value.
        // Samples built on Ruled then change only what differs from this base.
        var d = InvoiceDesign.Standard(); d.Name = name;
        // 8 mm margins on every side.
        d.Page.MarginLeftMm = d.Page.MarginRightMm = 8;
        d.Page.MarginTopMm = d.Page.MarginBottomMm = 8;
        // A white accent with black accent text removes the coloured bands Standard uses, leaving
        // the layout black and grey.
        d.Theme.AccentColor = "#FFFFFF"; d.Theme.AccentTextColor = "#000000"; d.Theme.TextColor = "#000000";
        d.Theme.MutedColor = "#333333"; d.Theme.BorderColor = "#000000"; d.Theme.PanelColor = "#F0F0F0"; d.Theme.EvenRowColor = "";
        d.Theme.FontEn = "Arial"; d.Theme.FontAr = "Arial";
        d.Header.ShowTopBar = false; d.Header.TextAlign = HeaderTextAlign.Centered;
        d.Header.Lines =
        [
            new HeaderLine { En = "{SellerNameEn}",              Ar = "{SellerNameAr}",              SizePt = 13, Bold = true },
            new HeaderLine { En = "{SellerCrEn}",                Ar = "{SellerCrAr}",                SizePt = 9,  Bold = true },
            new HeaderLine { En = "{SellerVatEn}",               Ar = "{SellerVatAr}",               SizePt = 9,  Bold = true },
            new HeaderLine { En = "Mobile: {SellerPhone}",       Ar = "الجوال: {SellerPhone}",       SizePt = 9,  SkipWhenEmpty = true },
            new HeaderLine { En = "{SellerAddressEn}",           Ar = "{SellerAddressAr}",           SizePt = 8.5, MaxLines = 2 }
        ];
        d.Title.Style = TitleStyle.Stacked; d.Title.HeightPx = 40;
        // The headings are off, so each party field below needs its own LabelEn and LabelAr pair.
        d.Info.ShowHeadings = false; d.Info.RowLines = true; d.Info.ShowPartyLabels = true;   // each detail carries its own English/Arabic label
        // This list replaces Standard's document fields entirely. The list order is the print
        // order.
        d.Info.DocumentFields =
        [
            new InfoField { Key = "InvoiceNo" }, new InfoField { Key = "DateDisplay" },
            new InfoField { Key = "PaymentDisplay", LabelEn = "Invoice Type", LabelAr = "نوع الفاتورة" },
            new InfoField { Key = "ReferenceDisplay" }
        ];
        d.Info.PartyFields =
        [
            new InfoField { Key = "PartyName",    LabelEn = "Customer", LabelAr = "العميل" },
            new InfoField { Key = "PartyPhone",   LabelEn = "Mobile",   LabelAr = "الجوال" },
            new InfoField { Key = "PartyVatNo",   LabelEn = "VAT No",   LabelAr = "الرقم الضريبي" },
            new InfoField { Key = "PartyAddress", LabelEn = "Address",  LabelAr = "العنوان" }
        ];
        // The column widths sum to 42+62+222+40+46+62+44+66+82 = 666. Keep the total in step when
        // adding, widening or dropping a column. ItemName is the only column that grows, so long
        // names add height rather than width.
        d.Items.FullGrid = true; d.Items.FillPage = true; d.Items.RowHeightPx = 20; d.Items.FontSizePt = 8.5;
        d.Items.Columns =
        [
            new ItemColumn { Key = "No",               HeaderEn = "Sr.No",        HeaderAr = "الرقم",        Width = 42,  Align = ColumnAlign.Center },
            new ItemColumn { Key = "ItemCode",         HeaderEn = "Item Code",    HeaderAr = "رمز الصنف",    Width = 62,  Align = ColumnAlign.Center },
            new ItemColumn { Key = "ItemName",         HeaderEn = "Description",  HeaderAr = "البيان",       Width = 222, ArabicFont = true, CanGrow = true },
            new ItemColumn { Key = "Unit",             HeaderEn = "Unit",         HeaderAr = "الوحدة",       Width = 40,  Align = ColumnAlign.Center },
            new ItemColumn { Key = "QtyNumber",        HeaderEn = "Qty",          HeaderAr = "الكمية",       Width = 46,  Align = ColumnAlign.Center },
            new ItemColumn { Key = "UnitPriceDisplay", HeaderEn = "U.Price",      HeaderAr = "سعر الوحدة",   Width = 62,  Align = ColumnAlign.Right },
            new ItemColumn { Key = "VatPctDisplay",    HeaderEn = "VAT %",        HeaderAr = "الضريبة",      Width = 44,  Align = ColumnAlign.Center },
            new ItemColumn { Key = "VatDisplay",       HeaderEn = "VAT Amount",   HeaderAr = "مبلغ الضريبة", Width = 66,  Align = ColumnAlign.Right },
            new ItemColumn { Key = "TotalDisplay",     HeaderEn = "Total Amount", HeaderAr = "المبلغ الإجمالي", Width = 82, Align = ColumnAlign.Right, Bold = true }
        ];
        // WordsBesideRows puts the Arabic amount-in-words next to the total rows. Samples that
        // move the QR into that area or into the header switch it off.
        d.Totals.Style = TotalsStyle.Grid; d.Totals.WordsBesideRows = true; d.Totals.QrSizePx = 100; d.Totals.ShowComplianceStatus = false;
        // This list is new for every call of Ruled. Samples that Clear it or replace it change
        // only their own copy.
        d.Footer.Signatures = [new SignatureSlot { En = "Signature", Ar = "توقيع" }, new SignatureSlot { En = "Stamp", Ar = "ختم" }];
        d.Footer.ShowSoftwareLine = false;
        return d;
    }

    /// <summary>
    /// Order matters because the first entry is the default look named on All. Ids are the stored
    /// keys, so renaming one would leave saved choices pointing at nothing.
    /// </summary>
    private static readonly IReadOnlyList<InvoiceDesignSample> samples =
    [
        new InvoiceDesignSample("standard", "Standard",
            "Navy bands, English left / logo centre / Arabic right - the layout the program prints by default.",
            InvoiceDesign.Standard),

        new InvoiceDesignSample("labelled-grid", "Labelled boxes",
            "Plain centred title, every customer detail with its English and Arabic label, black and grey.",
            () => { var d = InvoiceDesign.Standard(); d.Name = "Labelled boxes";
                    // Only the colours, the title and the party labels differ from Standard.
                    d.Theme.AccentColor = "#2B2B2B"; d.Theme.PanelColor = "#EDEDED"; d.Theme.EvenRowColor = "";
                    d.Title.Style = TitleStyle.Plain; d.Info.ShowPartyLabels = true; return d; }),

        new InvoiceDesignSample("logo-left", "Logo left",
            "Logo on the left with the shop details beside it, teal accent.",
            () => { var d = InvoiceDesign.Standard(); d.Name = "Logo left";
                    d.Theme.AccentColor = "#0F6E6E"; d.Theme.PanelColor = "#E3F2F1"; d.Theme.EvenRowColor = "#F2F8F8";
                    d.Header.Style = HeaderStyle.LogoLeft; return d; }),

        new InvoiceDesignSample("letterhead", "Pre-printed letterhead",
            "Leaves the top 4 cm blank for paper that already has the shop's letterhead printed on it.",
            () => { var d = InvoiceDesign.Standard(); d.Name = "Pre-printed letterhead";
                    // 40 mm is the 4 cm blank strip the description promises. Change both
                    // together.
                    d.Page.LetterheadMode = true; d.Page.LetterheadSpaceMm = 40; return d; }),

        new InvoiceDesignSample("saudi-grid", "Saudi ruled grid",
            "Black and white ruled table down to the totals, each total also written in Arabic words, QR and signature / stamp at the bottom. The most common Saudi layout.",
            () => { var d = Ruled("Saudi ruled grid"); d.Totals.QrPosition = QrPlacement.BelowTotals; return d; }),

        new InvoiceDesignSample("colour-band", "Colour band",
            "The shop name on a yellow band, blue table heading, bank details beside the QR, signature / stamp line.",
            () => { var d = Ruled("Colour band");
                    // The band colours are the inverse of the item header on line 118, yellow on
                    // blue against blue on yellow. Keep the pair matched.
                    d.Header.FirstLineBandColor = "#FFD400"; d.Header.FirstLineTextColor = "#1B2A8A";
                    d.Theme.TextColor = "#000000";
                    d.Items.HeaderColor = "#1B2A8A"; d.Items.HeaderTextColor = "#FFD400";
                    d.Totals.QrPosition = QrPlacement.BelowTotals;
                    d.Footer.BankDetailsEn = "Bank: Al Rajhi Bank\nAccount No: 000000000000000\nIBAN: SA00 0000 0000 0000 0000 0000";
                    d.Footer.BankDetailsAr = "البنك: مصرف الراجحي\nرقم الحساب: 000000000000000\nالآيبان: SA00 0000 0000 0000 0000 0000";
                    return d; }),

        new InvoiceDesignSample("rounded-fields", "Rounded fields",
            "Invoice type, number and date in rounded fields, then the customer's mobile, VAT number and address the same way.",
            () => { var d = Ruled("Rounded fields");
                    // Three pills per row fits the three document fields on one row. The four
                    // party fields take one full row and one extra pill on a second row.
                    d.Info.Style = InfoStyle.Pills; d.Info.PillsPerRow = 3;
                    // The type comes first here, so it prints before the number and date, unlike
                    // Ruled's order.
                    d.Info.DocumentFields =
                    [
                        new InfoField { Key = "PaymentDisplay", LabelEn = "Invoice Type",   LabelAr = "نوع الفاتورة" },
                        new InfoField { Key = "InvoiceNo" },
                        new InfoField { Key = "DateDisplay" }
                    ];
                    // The longer "Customer ..." labels stand in for a heading, because Ruled turns
                    // headings off.
                    d.Info.PartyFields =
                    [
                        new InfoField { Key = "PartyPhone",   LabelEn = "Customer Mob No", LabelAr = "رقم هاتف العميل" },
                        new InfoField { Key = "PartyVatNo",   LabelEn = "Customer VAT No", LabelAr = "الرقم الضريبي للعميل" },
                        new InfoField { Key = "PartyName",    LabelEn = "Customer Name",   LabelAr = "اسم العميل" },
                        new InfoField { Key = "PartyAddress", LabelEn = "Customer Address", LabelAr = "عنوان العميل" }
                    ];
                    d.Totals.QrPosition = QrPlacement.BelowTotals; return d; }),

        new InvoiceDesignSample("seller-buyer", "Seller & buyer address",
            "Seller and buyer side by side with the full national address (building, street, district, city, postal code) - what ZATCA asks for on a tax invoice.",
            () => { var d = Ruled("Seller & buyer address");
                    // Panels need their headings to tell the seller side from the buyer side, so
                    // this turns back on what Ruled turned off.
                    d.Info.Style = InfoStyle.Panels; d.Info.ShowHeadings = true;
                    d.Info.DocumentFields =
                    [
                        new InfoField { Key = "InvoiceNo" },
                        new InfoField { Key = "DateDisplay",  LabelEn = "Issue Date", LabelAr = "تاريخ الإصدار" },
                        new InfoField { Key = "SupplyDate" },
                        new InfoField { Key = "PaymentDisplay" }
                    ];
                    // The address is split into its parts, building number through postal code,
                    // instead of one PartyAddress line, so each part gets its own row.
                    d.Info.PartyFields =
                    [
                        new InfoField { Key = "PartyName",       LabelEn = "Name", LabelAr = "الاسم" },
                        new InfoField { Key = "PartyBuildingNo" },
                        new InfoField { Key = "PartyStreet" },
                        new InfoField { Key = "PartyDistrict" },
                        new InfoField { Key = "PartyCity" },
                        new InfoField { Key = "PartyCountry" },
                        new InfoField { Key = "PartyPostalCode" },
                        new InfoField { Key = "PartyAdditionalNo" },
                        new InfoField { Key = "PartyVatNo" },
                        new InfoField { Key = "PartyCr" }
                    ];
                    d.Theme.PanelColor = "#D9D9D9";
                    // The words move to a separate line under the totals in both languages,
                    // because the QR now sits in the header and the space beside the rows is no
                    // longer shared.
                    d.Totals.WordsBesideRows = false; d.Totals.AmountInWords = WordsLine.Both;
                    // Setting the QR size again keeps this sample at 100 px even if Ruled's value
                    // changes.
                    d.Totals.QrPosition = QrPlacement.Header; d.Totals.QrSizePx = 100;
                    return d; }),

        new InvoiceDesignSample("customer-first", "Customer box first",
            "Customer box on the left, invoice box on the right, QR beside the totals, amount in English words, printed date and a thank-you line.",
            () => { var d = Ruled("Customer box first"); d.Info.PartyFirst = true;
                    d.Info.DocumentFields =
                    [
                        new InfoField { Key = "DateDisplay" }, new InfoField { Key = "InvoiceNo" },
                        new InfoField { Key = "PaymentDisplay", LabelEn = "Payment Kind", LabelAr = "طريقة الدفع" },
                        new InfoField { Key = "ReferenceDisplay" }
                    ];
                    // The QR takes the space beside the totals, so the words beside the rows are
                    // switched off here. English words go on their own line instead.
                    d.Totals.WordsBesideRows = false; d.Totals.QrPosition = QrPlacement.BesideTotals;
                    d.Totals.AmountInWords = WordsLine.English;
                    // Clearing the signatures leaves no signature or stamp slots. The printed time
                    // and the thank-you footer fill the bottom.
                    d.Footer.Signatures.Clear(); d.Footer.ShowPrintedAt = true;
                    return d; }),

        new InvoiceDesignSample("computer-generated", "Computer generated",
            "Compact shop details, ruled table, bank account lines, \"computer generated - no signature required\" and the QR at the bottom.",
            () => { var d = Ruled("Computer generated");
                    // Side alignment keeps English and Arabic on opposite edges of the header
                    // instead of centred, which suits the smaller 8–9 pt lines.
                    d.Header.TextAlign = HeaderTextAlign.Side;
                    d.Header.Lines =
                    [
                        new HeaderLine { En = "{SellerNameEn}",        Ar = "{SellerNameAr}",        SizePt = 9, Bold = true },
                        new HeaderLine { En = "{SellerAddressEn}",     Ar = "{SellerAddressAr}",     SizePt = 8, MaxLines = 2 },
                        new HeaderLine { En = "Mobile No.: {SellerPhone}", Ar = "الجوال: {SellerPhone}", SizePt = 8, SkipWhenEmpty = true },
                        new HeaderLine { En = "{SellerCrEn}",          Ar = "{SellerCrAr}",          SizePt = 8 },
                        new HeaderLine { En = "{SellerVatEn}",         Ar = "{SellerVatAr}",         SizePt = 8, Bold = true }
                    ];
                    d.Totals.QrPosition = QrPlacement.BelowTotals;
                    d.Footer.BankDetailsEn = "Beneficiary Name: YOUR SHOP NAME\nBank A/C: 000000000000 (IBAN: SA00 0000 0000 0000 0000 0000)";
                    // Without signatures, the computer-generated line takes their place at the
                    // bottom.
                    d.Footer.Signatures.Clear(); d.Footer.ShowComputerGenerated = true; d.Footer.ShowPrintedAt = true;
                    return d; }),

        new InvoiceDesignSample("logo-left-qr", "Logo left, QR top",
            "Logo and shop details on the left, the QR in the top-right corner, light lines, totals at the right, terms and a signature line.",
            () => { var d = InvoiceDesign.Standard(); d.Name = "Logo left, QR top";
                    // This sample starts from Standard, not Ruled. Every ruled look it wants is
                    // therefore set by hand here, and Ruled's margins and fonts do not apply.
                    d.Theme.AccentColor = "#D9D9D9"; d.Theme.AccentTextColor = "#000000";
                    d.Theme.PanelColor = "#F2F2F2"; d.Theme.EvenRowColor = "";
                    d.Header.Style = HeaderStyle.LogoLeft; d.Header.ShowTopBar = false;
                    d.Header.Lines =
                    [
                        new HeaderLine { En = "{SellerNameEn}",    Ar = "{SellerNameAr}",    SizePt = 11, Bold = true },
                        new HeaderLine { En = "{SellerAddressEn}", Ar = "{SellerAddressAr}", SizePt = 8, MaxLines = 2 },
                        new HeaderLine { En = "{SellerVatEn}",     Ar = "{SellerVatAr}",     SizePt = 8, Bold = true },
                        new HeaderLine { En = "{SellerCrEn}",      Ar = "{SellerCrAr}",      SizePt = 8 }
                    ];
                    d.Title.Style = TitleStyle.Stacked; d.Title.HeightPx = 44;
                    // The QR goes in the top-right of the header, so the totals area holds only
                    // figures.
                    d.Totals.QrPosition = QrPlacement.Header; d.Totals.QrSizePx = 100;
                    d.Totals.Style = TotalsStyle.Grid;
                    d.Footer.TermsEn = "Terms & Conditions:\nGoods once sold are exchanged within 7 days with the original invoice.";
                    d.Footer.TermsAr = "الشروط والأحكام:\nالبضاعة المباعة تستبدل خلال ٧ أيام بموجب الفاتورة الأصلية.";
                    // Assigning a new list replaces Standard's slots with a single signature line.
                    d.Footer.Signatures = [new SignatureSlot { En = "Signature", Ar = "التوقيع" }];
                    return d; }),

        new InvoiceDesignSample("banner-terms", "Banner header with terms",
            "The shop's own designed header picture across the top, labelled boxes, ruled totals, return-policy terms and Sales by / Received by signatures.",
            () => { var d = Ruled("Banner header with terms");
                    // The banner picture replaces the text header lines. The height in pixels sets
                    // how much of the page top it takes.
                    d.Header.Style = HeaderStyle.Banner; d.Header.BannerHeightPx = 100;
                    d.Title.Style = TitleStyle.Plain;
                    d.Totals.WordsBesideRows = false; d.Totals.QrPosition = QrPlacement.BelowTotals;
                    d.Footer.TermsEn = "*Goods can only be returned or exchanged within 7 days if defective, in their original packing and with this invoice.";
                    d.Footer.TermsAr = "*لا ترد البضاعة أو تستبدل إلا خلال ٧ أيام في حال وجود عيب، بتغليفها الأصلي ومع هذه الفاتورة.";
                    d.Footer.Signatures = [new SignatureSlot { En = "Sales By", Ar = "المبيعات بواسطة" }, new SignatureSlot { En = "Received By", Ar = "استلمت من قبل" }];
                    // The bottom line repeats the seller address placeholders, because the banner
                    // picture may not carry the address as text.
                    d.Footer.BottomLineEn = "{SellerAddressEn}"; d.Footer.BottomLineAr = "{SellerAddressAr}";
                    return d; })
    ];
}
