using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

/// <summary>
/// High-level ZATCA Phase-2 integration engine. Storage is abstracted behind
/// <see cref="IZatcaStateStore"/>, so the same class powers both:
/// <list type="bullet">
///   <item><b>Mode A (standalone)</b>: <see cref="SubmitInvoiceAsync(InvoiceInput,ZatcaState)"/> —
///     state is passed in as an in-memory <see cref="ZatcaState"/>.</item>
///   <item><b>Mode B (app-integrated)</b>: <see cref="SubmitInvoiceAsync(InvoiceInput,string,string)"/> —
///     load state from the store (keyed by VAT + environment), submit, auto-persist on success.</item>
/// </list>
/// The hash chain (ICV/PIH) is identical in both.
/// </summary>
public sealed class ZatcaService
{
    private readonly FileStore _store;
    private readonly ZatcaApiClient _api;
    private readonly InvoiceProcessor _processor;
    private readonly IZatcaStateStore? _stateStore;

    public ZatcaService(FileStore store, ZatcaApiClient api, InvoiceProcessor processor, IZatcaStateStore? stateStore = null)
    {
        _store = store;
        _api = api;
        _processor = processor;
        _stateStore = stateStore;
    }

    public Task<SubmissionResult> SubmitStandardInvoiceAsync(InvoiceInput invoice, ZatcaState state)
    {
        if (!invoice.IsStandard)
            throw new InvalidOperationException("SubmitStandardInvoiceAsync requires a STANDARD document (invoiceType=standard).");

        return SubmitCoreAsync(invoice, state, SubmissionKind.Clearance);
    }
    public Task<SubmissionResult> SubmitSimplifiedInvoiceAsync(InvoiceInput invoice, ZatcaState state)
    {
        if (!invoice.IsSimplified)
            throw new InvalidOperationException("SubmitSimplifiedInvoiceAsync requires a SIMPLIFIED document (invoiceType=simplified).");

        return SubmitCoreAsync(invoice, state, SubmissionKind.Reporting);
    }
    public Task<SubmissionResult> SubmitInvoiceAsync(InvoiceInput invoice, ZatcaState state) => invoice.IsStandard ? SubmitStandardInvoiceAsync(invoice, state) : SubmitSimplifiedInvoiceAsync(invoice, state);
    public Task<SubmissionResult> RunComplianceCheckAsync(InvoiceInput invoice, ZatcaState state) => SubmitCoreAsync(invoice, state, SubmissionKind.Compliance);

    // ════════════════════════════════════════════════════════════
    // MODE B — load state from the store by vat + environment
    // ════════════════════════════════════════════════════════════

    /// <summary>
    /// Mode B submit: loads this VAT+environment's state from the store, builds,
    /// signs, submits, and persists the updated state automatically on success.
    /// Requires an <see cref="IZatcaStateStore"/> in the constructor; throws otherwise.
    /// "standard" → clearance; anything else → reporting.
    /// </summary>
    public async Task<SubmissionResult> SubmitInvoiceAsync(InvoiceInput invoice, string vat, string environment)
    {
        if (_stateStore == null)
            throw new InvalidOperationException("No IZatcaStateStore configured — use the overload that takes a ZatcaState (Mode B).");

        ZatcaState state = await _stateStore.GetStateAsync(vat, environment);
        return await SubmitInvoiceAsync(invoice, state);
    }

    // ════════════════════════════════════════════════════════════
    // SPLIT SIGNING — build+sign now, defer the network send
    // ════════════════════════════════════════════════════════════

    /// <summary>
    /// Signs an invoice WITHOUT contacting ZATCA, and updates the in-memory ICV/PIH
    /// so back-to-back signs chain correctly. The caller keeps the signed invoice
    /// and sends it later with <see cref="SendSignedAsync"/>.
    /// </summary>
    public SignedInvoice SignNext(InvoiceInput invoice, ZatcaState state)
    {
        invoice.Icv = state.CurrentIcv;
        invoice.PreviousInvoiceHash = state.PreviousInvoiceHash;
        CertificateInfo cert = _store.HasProductionCsid ? _store.LoadProductionCert() : _store.LoadComplianceCert();
        SignedInvoice signed = _processor.BuildDocument(invoice, cert).Item2;
        state.CurrentIcv++;
        state.PreviousInvoiceHash = signed.Hash;
        state.LastInvoiceUuid = signed.Uuid;
        state.LastInvoiceNumber = invoice.InvoiceNumber;
        state.LastSubmissionDate = DateTime.UtcNow;
        return signed;
    }

    /// <summary>
    /// Sends an already-signed invoice to ZATCA (clearance if
    /// <paramref name="isStandard"/>, else reporting). Does not throw on server
    /// rejection — returns Success=false with the parsed status. Records the
    /// submission in the file store. Does NOT touch ICV/PIH (already set at sign
    /// time); does NOT touch the state store (no IZatcaStateStore needed).
    /// </summary>
    public async Task<SendOutcome> SendSignedAsync(
        SignedInvoice signed, bool isStandard,
        string invoiceNumber, string documentKind)
    {
        CertificateInfo cert = _store.HasProductionCsid ? _store.LoadProductionCert() : _store.LoadComplianceCert();

        ApiExchange ex = isStandard
            ? await _api.ClearInvoiceAsync(cert, signed)
            : await _api.ReportInvoiceAsync(cert, signed);

        (bool ok, string returnedStatus) = ZatcaApiClient.ParseValidationStatus(ex);

        _store.SaveSubmission(isStandard ? "standard" : "simplified", documentKind,
            ok ? (isStandard ? "cleared" : "reported") : "failed",
            invoiceNumber, signed, ex);

        String? clearedXml = null, clearedQr = null;
        if (ok && isStandard)
        {
            (clearedXml, clearedQr) = ReadClearedInvoice(ex.ResponseBody);
        }

        return new SendOutcome(ok, returnedStatus, ex,
            Rejected: ex.StatusCode == 400,
            clearedXml, clearedQr);
    }

    // ════════════════════════════════════════════════════════════
    // INTERNALS
    // ════════════════════════════════════════════════════════════

    /// <summary>Parses ZATCA's clearance response.
    /// Returns the base64-decoded cleared XML and the cleared QR base64 out of
    /// AdditionalDocumentReference[ID=QR] in that cleared XML. Both null if
    /// absent/unparsable.</summary>
    public static (string? ClearedXml, string? ClearedQrBase64) ReadClearedInvoice(string responseJson)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseJson);
            if (!doc.RootElement.TryGetProperty("clearedInvoice", out JsonElement cs) || cs.ValueKind != JsonValueKind.String)
                return (null, null);
            string xml = Encoding.UTF8.GetString(Convert.FromBase64String(cs.GetString()!));

            // QR out of the cleared XML (same location as the original signed XML).
            var xd = new XmlDocument { PreserveWhitespace = true };
            xd.LoadXml(xml);
            var ns = new XmlNamespaceManager(xd.NameTable);
            ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            string? qr = xd.SelectSingleNode("//cac:AdditionalDocumentReference[cbc:ID='QR']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", ns)?.InnerText;

            return (xml, string.IsNullOrWhiteSpace(qr) ? null : qr);
        }
        catch { return (null, null); }
    }

    /// <summary>Builds, signs and sends the invoice for the given kind; advances the chain on success.</summary>
    private async Task<SubmissionResult> SubmitCoreAsync(InvoiceInput invoice, ZatcaState state, SubmissionKind kind)
    {
        invoice.Icv = state.CurrentIcv;
        invoice.PreviousInvoiceHash = state.PreviousInvoiceHash;
        // Compliance MUST use the compliance CSID even if a production cert is installed.
        CertificateInfo cert = kind == SubmissionKind.Compliance ? _store.LoadComplianceCert() : (_store.HasProductionCsid ? _store.LoadProductionCert() : _store.LoadComplianceCert());
        (string unsignedXml, SignedInvoice signed) = _processor.BuildDocument(invoice, cert);
        ApiExchange exchange;
        switch (kind)
        {
            case SubmissionKind.Clearance:
                exchange = await _api.ClearInvoiceAsync(cert, signed);
                break;
            case SubmissionKind.Reporting:
                exchange = await _api.ReportInvoiceAsync(cert, signed);
                break;
            default:
                exchange = await _api.ValidateComplianceAsync(cert, signed);
                break;
        }
        (bool success, string returnedStatus) = ZatcaApiClient.ParseValidationStatus(exchange);
        _store.SaveSubmission(invoice.IsSimplified ? "simplified" : "standard", DocumentKindFor(invoice), success ? StatusFor(kind) : "failed", invoice.InvoiceNumber, signed, exchange);
        SubmissionResult submissionResult = new SubmissionResult()
        {
            Success = success,
            Status = returnedStatus,
            InvoiceHash = signed.Hash,
            InvoiceUuid = signed.Uuid,
            CurrentIcv = state.CurrentIcv,
            PreviousInvoiceHash = state.PreviousInvoiceHash,
            SignedXml = signed.Xml,
            QrBase64 = signed.QrBase64,
            RequestJson = exchange.RequestBody,
            ResponseJson = exchange.ResponseBody
        };
        submissionResult.NextIcv = ((!success) ? state.CurrentIcv : (state.CurrentIcv + 1));
        submissionResult.NextPih = ((!success) ? state.PreviousInvoiceHash : signed.Hash);
        SubmissionResult submissionResult2 = submissionResult;
        if (success)
        {
            state.CurrentIcv = submissionResult2.NextIcv;
            state.PreviousInvoiceHash = submissionResult2.NextPih;
            state.LastInvoiceUuid = signed.Uuid;
            state.LastInvoiceNumber = invoice.InvoiceNumber;
            state.LastSubmissionDate = DateTime.UtcNow;
            if (_stateStore != null)
            {
                await _stateStore.SaveStateAsync(state);
            }
        }
        return submissionResult2;
    }

    private static string StatusFor(SubmissionKind value)
    {
        string result;
        switch (value)
        {
            case SubmissionKind.Clearance:
                result = "cleared";
                break;
            case SubmissionKind.Reporting:
                result = "reported";
                break;
            default:
                result = "submitted";
                break;
        }
        return result;
    }

    private static string DocumentKindFor(InvoiceInput value)
    {
        string result;
        switch (value.DocumentType.ToLowerInvariant())
        {
            case "credit":
                result = "credit";
                break;
            case "debit":
                result = "debit";
                break;
            default:
                result = "invoice";
                break;
        }
        return result;
    }


    private enum SubmissionKind
    {
        Clearance,
        Reporting,
        Compliance
    }
}
