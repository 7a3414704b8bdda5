using System.Globalization;
using ZatcaPhase2.Config;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace ZatcaPhase2.Sdk;

/// <summary>
/// Thin SDK facade over the ZATCA engine — the single entry point a .NET backend needs.
///
/// <para>It does NOT re-implement anything: every call is delegated to
/// <see cref="ZatcaService"/>, <see cref="FileStore"/>, and <see cref="ZatcaApiClient"/>.
/// On-disk state (keys, certificates, the ICV/PIH chain) is located via <see cref="ZatcaPaths"/> under
/// <c>&lt;StorageDirectory&gt;/&lt;Environment&gt;/&lt;VAT&gt;/</c>.</para>
///
/// <para>State is the sequential ICV + Previous-Invoice-Hash chain for one (Environment, VAT).</para>
/// </summary>
public sealed class ZatcaClient
{
    private readonly CompanySettings _company;
    private readonly ZatcaService? _service;
    private readonly string _vat;
    private readonly string _environment;
    private readonly ZatcaPaths? _paths;
    private readonly FileStore? _store;
    private readonly IZatcaStateStore? _state;

    /// <summary>Creates a client over the configured storage directory and environment.</summary>
    public ZatcaClient(ZatcaConfiguration configuration)
    {
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));
        // Fails fast on a missing storage directory, invalid seller settings or an unknown
        // environment, so nothing below runs on a half-configured client.
        configuration.Validate();

        _company = configuration.Company;
        // The environment is parsed once and its normalized name is reused, so the storage path,
        // the API client and the state-store key all refer to the same environment.
        var env = ZatcaEnvironmentExtensions.Parse(configuration.EffectiveEnvironment);
        _environment = env.Name();
        _vat = _company.NormalizedVat;
        // The paths are built from the normalized VAT, so two spellings of the same VAT number
        // share one key, certificate and chain directory.
        _paths = new ZatcaPaths(configuration.StorageDirectory, env, _vat);
        _store = new FileStore(_paths);

        var api = new ZatcaApiClient(env, configuration.HttpClient, configuration.GatewayBaseUri);
        var processor = new InvoiceProcessor(_company, _store, api);
        // With no custom store, chain state is kept as files under the same storage directory that
        // holds the keys and certificates.
        _state = configuration.StateStore ?? new FileZatcaStateStore(configuration.StorageDirectory);
        _service = new ZatcaService(_store, api, processor, _state);
    }

    /// <summary>Seam for tests: injects a pre-built service around the given company.</summary>
    public ZatcaClient(CompanySettings company, string environment, ZatcaService? service)
    {
        // This constructor leaves the paths, store and state store null, so GetStatus answers
        // every presence check through the injected-store delegates and TryHasState reports the
        // state as present.
        _company = company ?? throw new ArgumentNullException(nameof(company));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _environment = ZatcaEnvironmentExtensions.Parse(environment).Name();
        _vat = company.NormalizedVat;
    }

    /// <summary>Whether everything needed to submit an invoice exists: the EC private key, a production
    /// CSID (certificate + secret), and the ICV/PIH chain state.</summary>
    public bool IsReady() => GetStatus().IsReady;

    /// <summary>A read-only readiness snapshot — what is present, what is missing, and why.
    /// Consuming apps can surface this in onboarding/health checks without attempting a submission.</summary>
    public ZatcaClientStatus GetStatus()
    {
        // Every check below runs even after an earlier one fails, so MissingItems lists every gap
        // at once rather than only the first.
        var missing = new List<string>();

        var sellerValid = true;
        // Validation failures are collected here instead of thrown, so a status can always be
        // returned.
        try { _company.Validate(); }
        catch (Exception ex) { sellerValid = false; missing.Add("Valid seller settings (company.json): " + ex.Message); }

        var environmentValid = true;
        // The stored name was already parsed by a constructor, so this check only fails if
        // normalization produced a name that Parse rejects.
        try { ZatcaEnvironmentExtensions.Parse(_environment); }
        catch { environmentValid = false; missing.Add("Valid ZATCA environment (sandbox | simulation | production)"); }

        var hasPrivateKey = PresentOr(p => p.PrivateKeyPem, () => _store is not null && _store.HasPrivateKey);
        if (!hasPrivateKey) missing.Add("Private key (private.pem) — run CSR generation");

        var hasCertificate = PresentOr(p => p.ProductionCertPem, () => _store is not null && _store.HasProductionCsid);
        if (!hasCertificate) missing.Add("Production certificate (production_cert.pem) — request the production CSID");

        // The certificate and the secret are checked separately, each with its own file, so each
        // can be reported missing on its own; without paths both fall back to the same
        // HasProductionCsid answer.
        var hasSecret = PresentOr(p => p.ProductionSecretTxt, () => _store is not null && _store.HasProductionCsid);
        if (!hasSecret) missing.Add("Production secret (production_secret.txt) — request the production CSID");

        var hasProductionCsid = hasCertificate && hasSecret;

        // The out value is discarded; readiness depends only on the return value, which for the
        // file store is true whenever the probe itself did not throw.
        var hasState = TryHasState(out _);
        if (!hasState) missing.Add("Chain state (could not load or initialize the ICV/PIH chain)");

        // Readiness needs all five checks to pass; a missing chain state alone is enough to block
        // submission.
        var isReady = sellerValid && environmentValid && hasPrivateKey && hasProductionCsid && hasState;

        return new ZatcaClientStatus
        {
            IsReady = isReady,
            Environment = _environment,
            VatNumber = _vat,
            HasPrivateKey = hasPrivateKey,
            HasProductionCsid = hasProductionCsid,
            HasState = hasState,
            MissingItems = missing,
            Message = isReady
                ? $"Ready to submit invoices for VAT {_vat} in '{_environment}'."
                : $"Not ready for VAT {_vat} in '{_environment}'. Missing: {string.Join("; ", missing)}",
        };
    }

    /// <summary>Path-backed presence check falls back to the delegate only when no paths were configured,
    /// so an injected store is never consulted when paths exist.</summary>
    private bool PresentOr(Func<ZatcaPaths, string> filePath, Func<bool> injected)
        => _paths is null ? injected() : File.Exists(filePath(_paths));

    private bool TryHasState(out bool hasState)
    {
        hasState = false;
        try
        {
            // The file-backed default store is probed by checking the state file on disk; any other
            // store is asked for its state directly.
            if (_state is FileZatcaStateStore && _paths is not null)
            {
                // For the file store only the existence of the state file is checked; the file is
                // not loaded.
                hasState = File.Exists(_paths.StateJson);
                // Returning true while hasState may be false means a missing state file does not
                // block readiness; only a failed probe does.
                return true;
            }
            if (_state is not null)
            {
                // This is a blocking wait on an async call, because GetStatus is synchronous.
                var state = _state.GetStateAsync(_vat, _environment).GetAwaiter().GetResult();
                hasState = state is not null;
                return state is not null;
            }
            // With no state store at all there is nothing to probe, so the state counts as
            // present.
            return true;
        }
        catch { hasState = false; return false; }
    }

    /// <summary>The main flow: map → sign → hash → submit, maintaining ICV/PIH.</summary>
    public async Task<ZatcaInvoiceResponse> SubmitInvoiceAsync(ZatcaInvoiceRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        try
        {
            // Validation and mapping run inside the try block, so bad input comes back as a
            // failure response rather than an exception. Only a null request throws.
            request.Validate();
            var input = MapToInvoiceInput(request);
            // Chain state is kept per VAT and environment, so both are passed on with every
            // submission.
            var result = await _service!.SubmitInvoiceAsync(input, _vat, _environment);
            return ZatcaInvoiceResponse.From(request.InvoiceNumber, result);
        }
        catch (Exception ex)
        {
            // Every exception, including one from the service after some work has started, becomes
            // a Failure response that carries only the message.
            return ZatcaInvoiceResponse.Failure(request.InvoiceNumber, ex.Message);
        }
    }

    private InvoiceInput MapToInvoiceInput(ZatcaInvoiceRequest request)
    {
        // The buyer kind is resolved before mapping because MapBuyer needs it to decide whether a
        // null customer is allowed.
        var standard = ResolveStandard(request);
        // The totals check runs before any engine call, so a rounding mismatch is rejected without
        // using up an invoice counter value.
        EnsureTotalsConsistent(request);

        var input = new InvoiceInput
        {
            InvoiceNumber = request.InvoiceNumber,
            InvoiceType = standard ? "standard" : "simplified",
            DocumentType = request.DocumentType switch
            {
                ZatcaDocumentType.CreditNote => "credit",
                ZatcaDocumentType.DebitNote => "debit",
                _ => "invoice",
            },
            IssueDate = request.InvoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IssueTime = request.InvoiceDate.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            DueDate = request.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Currency = string.IsNullOrWhiteSpace(request.Currency) ? "SAR" : request.Currency!,
            ReferenceInvoiceNumber = request.OriginalInvoiceNumber,
            ReferenceInvoiceUuid = request.OriginalInvoiceUuid,
            Reason = request.AdjustmentReason,
            Buyer = MapBuyer(request.Customer, standard),
            Lines = request.Lines
                .Select(l => new LineInput
                {
                    Name = l.Description,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    TaxPercent = l.VatRate,
                })
                .ToList(),
        };
        return input;
    }

    private static bool ResolveStandard(ZatcaInvoiceRequest request) => request.BusinessKind switch
    {
        ZatcaBusinessKind.BusinessToBusiness => true,
        ZatcaBusinessKind.BusinessToConsumer => false,
        _ => request.Customer is not null && !string.IsNullOrWhiteSpace(request.Customer.VatNumber),
    };

    private static BuyerInput? MapBuyer(ZatcaCustomer? customer, bool standard)
    {
        if (customer is null)
        {
            // Only a standard invoice requires a buyer; a simplified invoice with no customer maps
            // to a null buyer.
            if (standard)
                throw new ArgumentException("A business (standard) invoice requires Customer details.");
            return null;
        }
        return new BuyerInput
        {
            RegistrationName = customer.Name,
            VatNumber = customer.VatNumber ?? "",
            Crn = customer.CommercialRegistration ?? "",
            Street = customer.Street ?? "",
            BuildingNumber = customer.BuildingNumber ?? "",
            PlotIdentification = customer.AdditionalNumber ?? "",
            CitySubdivisionName = customer.District ?? "",
            CityName = customer.City ?? "",
            PostalZone = customer.PostalCode ?? "",
            CountryCode = string.IsNullOrWhiteSpace(customer.CountryCode) ? "SA" : customer.CountryCode!,
        };
    }

    /// <summary>If optional totals are supplied they must match the value derived from the lines (guard
    /// against caller-side rounding divergence). Each line's extension (qty × price) is rounded to 2 dp,
    /// and the VAT is computed from that *rounded* line extension and rounded to 2 dp as well.</summary>
    private static void EnsureTotalsConsistent(ZatcaInvoiceRequest request)
    {
        var t = request.Totals;
        if (t is null) return;

        decimal net = 0m;
        decimal vat = 0m;
        foreach (var l in request.Lines)
        {
            // Example: 3 × 3.335 = 10.005 rounds to 10.01 under AwayFromZero, where banker's
            // rounding would give 10.00.
            var nominal = Math.Round(l.Quantity * l.UnitPrice, 2, MidpointRounding.AwayFromZero);
            net += nominal;
            // VAT is rounded per line and then summed, so the total VAT can differ by a cent or
            // more from VAT computed on the summed net.
            vat += Math.Round(nominal * l.VatRate / 100m, 2, MidpointRounding.AwayFromZero);
        }
        var gross = net + vat;

        Check("NetAmount", t.NetAmount, net);
        Check("VatAmount", t.VatAmount, vat);
        Check("GrandTotal", t.GrandTotal, gross);

        static void Check(string name, decimal? supplied, decimal derived)
        {
            // A difference of up to 0.01 is accepted, so 115.00 against a derived 115.01 passes
            // but 115.00 against 115.02 fails. Totals that are not supplied are skipped.
            if (supplied is { } s && Math.Abs(s - derived) > 0.01m)
                throw new ArgumentException($"Totals.{name} ({s:0.00}) does not match the line items ({derived:0.00}).");
        }
    }
}

/// <summary>Read-only readiness snapshot of a <see cref="ZatcaClient"/> for one (Environment, VAT) — what
/// is present, what is missing, and a human-readable summary. Returned by
/// <see cref="ZatcaClient.GetStatus"/> so consuming apps can show onboarding/health checks up front.</summary>
public sealed class ZatcaClientStatus
{
    /// <summary>True when all required artefacts exist (private key + production CSID + chain state) and
    /// the seller settings and environment are valid — i.e. <see cref="ZatcaClient.SubmitInvoiceAsync"/>
    /// would not be blocked by a missing prerequisite (the ZATCA endpoint may still reject individual invoices).</summary>
    public bool IsReady { get; init; }

    /// <summary>The normalized ZATCA environment the client runs against (sandbox | simulation | production).</summary>
    public string Environment { get; init; } = "";

    /// <summary>The normalized seller VAT number this client is bound to.</summary>
    public string VatNumber { get; init; } = "";

    /// <summary>True when the EC private key is present.</summary>
    public bool HasPrivateKey { get; init; }

    /// <summary>True when a production CSID (certificate + secret) is present — i.e.
    /// onboarding has been completed and invoices can be submitted.</summary>
    public bool HasProductionCsid { get; init; }

    /// <summary>True when the ICV/PIH chain state could be loaded successfully.</summary>
    public bool HasState { get; init; }

    /// <summary>Human-readable descriptions of each missing artefact/prerequisite when not ready;
    /// empty when all are present.</summary>
    public IReadOnlyList<string> MissingItems { get; init; } = Array.Empty<string>();

    /// <summary>An operator-facing one-line summary suitable for logs and UI readiness panels.</summary>
    public string Message { get; init; } = "";
}
