using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace ZatcaPhase2.Sdk;

/// <summary>SDK configuration: seller settings, target environment, and where the on-disk state is kept.</summary>
public sealed class ZatcaConfiguration
{
    /// <summary>Seller settings. Provide explicitly, or load via <see cref="FromCompanyFile"/>.</summary>
    public CompanySettings Company { get; set; } = new();

    /// <summary>ZATCA environment to target. Falls back to <see cref="CompanySettings.Environment"/> when unset.</summary>
    public string? Environment { get; set; }

    /// <summary>Base directory that holds the keys, certificates, and ICV/PIH state. State lives under
    /// <c>&lt;StorageDirectory&gt;/&lt;Environment&gt;/&lt;VAT&gt;/</c>.
    /// Required — there is no implicit default directory.</summary>
    public string StorageDirectory { get; set; } = "";

    /// <summary>Optional custom chain-state persistence. Defaults to the file store at <see cref="StorageDirectory"/>.</summary>
    public IZatcaStateStore? StateStore { get; set; }

    /// <summary>Optional custom HTTP client (proxy / DI), passed to the API client used for submission.</summary>
    public System.Net.Http.HttpClient? HttpClient { get; set; }

    /// <summary>Optional gateway root that replaces the environment's own (e.g. a local gateway); unset uses the environment's.</summary>
    public string? GatewayBaseUri { get; set; }

    /// <summary>The environment that will actually be used (<see cref="Environment"/> ?? <see cref="CompanySettings.Environment"/>).</summary>
    public string EffectiveEnvironment => !string.IsNullOrWhiteSpace(Environment) ? Environment! : Company.Environment;

    /// <summary>Loads seller settings from a <c>company.json</c> file and pairs them with a storage directory.</summary>
    public static ZatcaConfiguration FromCompanyFile(string companyJsonPath, string storageDirectory)
    {
        // The file is checked up front so a wrong path gives a clear not-found message instead of
        // an I/O error from the read.
        if (!File.Exists(companyJsonPath))
            throw new FileNotFoundException("Company settings file not found: " + companyJsonPath);
        var json = File.ReadAllText(companyJsonPath);
        // The JSON keys match properties regardless of case, so both "vatNumber" and "VatNumber"
        // populate the same setting.
        var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A JSON null literal deserializes to null, which is turned into an error here.
        var company = System.Text.Json.JsonSerializer.Deserialize<CompanySettings>(json, opts)
                      ?? throw new InvalidOperationException("Could not parse company settings: " + companyJsonPath);
        // Environment is left unset, so the effective environment comes from the company file.
        return new ZatcaConfiguration { Company = company, StorageDirectory = storageDirectory };
    }

    /// <summary>Validates the configuration up front (fail fast).</summary>
    public void Validate()
    {
        // Company can be set to null even though it defaults to a new instance, so it is checked
        // before its own Validate is called.
        if (Company is null) throw new InvalidOperationException("ZatcaConfiguration.Company is required.");
        if (string.IsNullOrWhiteSpace(StorageDirectory))
            throw new InvalidOperationException("ZatcaConfiguration.StorageDirectory is required.");
        Company.Validate();
        // Throws for an unknown environment string.
        ZatcaEnvironmentExtensions.Parse(EffectiveEnvironment);
    }
}

/// <summary>One invoice to be submitted to ZATCA. Maps onto the engine's <see cref="InvoiceInput"/>.</summary>
public sealed class ZatcaInvoiceRequest
{
    /// <summary>Unique invoice reference — must be unique per seller.</summary>
    public string InvoiceNumber { get; set; } = "";

    /// <summary>Issue date + time as seen by the seller.</summary>
    public DateTime InvoiceDate { get; set; } = DateTime.Now;

    /// <summary>Optional payment/due date.</summary>
    public DateTime? DueDate { get; set; }

    /// <summary>ISO-4217 currency code. Default 'SAR'.</summary>
    public string Currency { get; set; } = "SAR";

    /// <summary>Buyer details. Required for standard (B2B) invoices; omit/null for simplified (B2C).</summary>
    public ZatcaCustomer? Customer { get; set; }

    /// <summary>At least one invoice line is required.</summary>
    public List<ZatcaInvoiceLine> Lines { get; set; } = new();

    /// <summary>Optional pre-computed totals, used as a guard against caller-side rounding divergence.</summary>
    public ZatcaInvoiceTotals? Totals { get; set; }

    /// <summary>Invoice vs credit note vs debit note. Credit/debit notes require an original invoice reference.</summary>
    public ZatcaDocumentType DocumentType { get; set; } = ZatcaDocumentType.Invoice;

    /// <summary>For credit/debit notes: the original invoice number being adjusted.</summary>
    public string? OriginalInvoiceNumber { get; set; }

    /// <summary>For credit/debit notes: the original invoice UUID.</summary>
    public string? OriginalInvoiceUuid { get; set; }

    /// <summary>For credit/debit notes: the adjustment reason.</summary>
    public string? AdjustmentReason { get; set; }

    /// <summary>Optional explicit business classification. When unset, B2B vs B2C is inferred from whether the buyer has a VAT number.</summary>
    public ZatcaBusinessKind? BusinessKind { get; set; }

    /// <summary>Client-side pre-flight validation so the caller learns about shape problems before submission.</summary>
    public void Validate()
    {
        // Only the presence of the number is checked here; uniqueness per seller is not enforced
        // by this method.
        if (string.IsNullOrWhiteSpace(InvoiceNumber))
            throw new ArgumentException("InvoiceNumber is required.");
        if (Lines is null || Lines.Count == 0)
            throw new ArgumentException("At least one invoice line is required.");
        for (var i = 0; i < Lines.Count; i++)
        {
            var l = Lines[i];
            if (string.IsNullOrWhiteSpace(l.Description))
                throw new ArgumentException($"Line {i + 1}: Description is required.");
            // A zero or negative quantity is rejected for credit notes too, so an adjustment is
            // expressed by the document type, not by negative lines.
            if (l.Quantity <= 0)
                throw new ArgumentException($"Line {i + 1}: Quantity must be greater than zero.");
            // A zero unit price is allowed; only negative prices are rejected.
            if (l.UnitPrice < 0)
                throw new ArgumentException($"Line {i + 1}: UnitPrice cannot be negative.");
        }
        // A credit or debit note needs only the original invoice number here; the original UUID
        // and the reason stay optional.
        if (DocumentType is ZatcaDocumentType.CreditNote or ZatcaDocumentType.DebitNote
            && string.IsNullOrWhiteSpace(OriginalInvoiceNumber))
            throw new ArgumentException("A credit/debit note requires OriginalInvoiceNumber.");
    }
}

/// <summary>Seller-agnostic shape of a ZATCA buyer.</summary>
public sealed class ZatcaCustomer
{
    /// <summary>Legal/registration name of the buyer.</summary>
    public string Name { get; set; } = "";

    /// <summary>Buyer's VAT number. When present and no explicit business kind is set, the invoice is treated as standard (B2B).</summary>
    public string? VatNumber { get; set; }

    /// <summary>Buyer's Commercial Registration number (CR). Optional.</summary>
    public string? CommercialRegistration { get; set; }

    /// <summary>Street name.</summary>
    public string? Street { get; set; }

    /// <summary>Building number.</summary>
    public string? BuildingNumber { get; set; }

    /// <summary>District / city subdivision.</summary>
    public string? District { get; set; }

    /// <summary>City.</summary>
    public string? City { get; set; }

    /// <summary>Postal code.</summary>
    public string? PostalCode { get; set; }

    /// <summary>Plot / additional address number.</summary>
    public string? AdditionalNumber { get; set; }

    /// <summary>ISO-3166-1 alpha-2 country code. Default 'SA'.</summary>
    public string CountryCode { get; set; } = "SA";
}

/// <summary>One invoice line. Amounts are in <see cref="ZatcaInvoiceRequest.Currency"/>.</summary>
public sealed class ZatcaInvoiceLine
{
    /// <summary>Description shown on the invoice line.</summary>
    public string Description { get; set; } = "";

    /// <summary>Quantity. Must be greater than zero.</summary>
    public decimal Quantity { get; set; }

    /// <summary>Net unit price before VAT, in the invoice currency.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Line VAT rate as a percentage (15, 5, 0). Default 15.0.</summary>
    public decimal VatRate { get; set; } = 15.0m;
}

/// <summary>Optional caller-supplied totals, cross-checked against the totals derived from the lines.</summary>
public sealed class ZatcaInvoiceTotals
{
    /// <summary>
    /// Each total is optional. Only the totals that are supplied are compared against the lines,
    /// within 0.01.
    /// </summary>
    public decimal? NetAmount { get; set; }
    public decimal? VatAmount { get; set; }
    public decimal? GrandTotal { get; set; }
}
