using System;
using System.Threading.Tasks;
using ZatcaPhase2.Models;

namespace ZatcaPhase2.Services;

/// <summary>
/// Orchestrates the one-off *device onboarding*: CSR generation → Compliance CSID
/// request (with OTP) → Compliance test submission → Production CSID request
/// (gated by the compliance test results).
/// </summary>
public sealed class OnboardingService
{
    private readonly FileStore _store;
    private readonly ZatcaApiClient _api;
    private readonly ComplianceTracker _tracker;
    private readonly CsrService _csrService = new();

    public OnboardingService(FileStore store, ZatcaApiClient api, ComplianceTracker tracker)
    {
        _store = store;
        _api = api;
        _tracker = tracker;
    }

    /// <summary>Step 1 — generate + persist the CSR and its private key.</summary>
    public void GenerateCsr(CompanySettings company)
    {
        // An existing CSR and private key are replaced without asking. A CSID already issued for
        // the old key no longer pairs with the new private key.
        if (_store.HasCsr)
            Console.WriteLine("CSR already exists — overwriting.");

        var result = _csrService.Generate(company);
        _store.SaveCsr(result.CsrPem, result.PrivateKeyPem);
        Console.WriteLine("CSR + private key written.\n" + result.CsrPem);
    }

    /// <summary>Step 2 — exchange the CSR and OTP for a Compliance CSID.</summary>
    public async Task RequestComplianceCsidAsync(CompanySettings company)
    {
        // The CSR must exist before the OTP is even checked, so the steps have to run in order.
        if (!_store.HasCsr) throw new InvalidOperationException("Generate the CSR first.");
        if (string.IsNullOrWhiteSpace(company.Otp))
            throw new InvalidOperationException("OTP is required for compliance onboarding.");

        var csr = _store.ReadCsr();
        // Only the CSID is kept. The second value of the result is discarded.
        var (csid, _) = await _api.RequestComplianceCsidAsync(csr, company.Otp);
        // The saved compliance CSID later supplies both the certificate and the request id used
        // for the production request.
        _store.SaveComplianceCsid(csid);
        Console.WriteLine("Compliance CSID issued. requestID = " + csid.RequestId);
    }

    /// <summary>Final step — after all compliance checks pass, get a Production CSID.</summary>
    public async Task RequestProductionCsidAsync()
    {
        if (!_store.HasComplianceCsid)
            throw new InvalidOperationException("Obtain the Compliance CSID first (step 2).");

        // Production is refused while any tracked compliance check is pending or failed. The
        // message lists each one.
        var pending = _tracker.PendingOrFailed();
        if (pending.Count > 0)
            throw new InvalidOperationException(
                "Production CSID is BLOCKED — these compliance checks must pass first (step 3):\n   - " +
                string.Join("\n   - ", pending));

        var compCert = _store.LoadComplianceCert();
        // The request id comes from the stored compliance CSID, so step 2 must have completed in
        // this store.
        var reqId = _store.ReadComplianceRequestId();
        var (prod, _) = await _api.RequestProductionCsidAsync(compCert, reqId);
        _store.SaveProductionCsid(prod);
        Console.WriteLine("Production CSID issued. requestID = " + prod.RequestId);
    }
}
