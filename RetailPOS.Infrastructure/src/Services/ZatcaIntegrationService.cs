using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using ZatcaPhase2.Config;
using ZatcaPhase2.Models;
using ZatcaPhase2.Services;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// ZATCA Phase 2 e-invoicing for the POS: the settings, the storage folder for this till's
/// ZATCA files, the onboarding steps and the compliance checks.
/// </summary>
public partial class ZatcaIntegrationService : IZatcaIntegrationService, ITaxComplianceProvider
{
    /// <summary>Settings key holding the folder for this till's ZATCA files (empty = %ProgramData%).</summary>
    public const string StorageDirectorySettingKey = "Zatca.StorageDirectory";

    /// <summary>The long claim while calling ZATCA, refreshed before its timeout.</summary>
    private const int ClaimSeconds = 75;

    /// <summary>Settings key for the root of the ZATCA gateway (empty = the environment's own address).</summary>
    public const string GatewayBaseUriSettingKey = "Zatca.GatewayBaseUri";

    /// <summary>Settings key for the reporter's status.</summary>
    public const string ReporterStatusSettingKey = "Zatca.ReporterStatus";

    // ---------------- Till operation: automatic or manual ----------------

    /// <summary>Settings key: how invoices are handled at the till.</summary>
    public const string SubmissionModeSettingKey = "Zatca.SubmissionMode";

    /// <summary>Sign every invoice and send it straight away. The normal mode - there is a backlog queue either way.</summary>
    public const string AutomaticMode = "Automatic";

    /// <summary>Record the invoice as unsigned and send it from the Pending submissions screen. For experts.</summary>
    public const string ManualMode = "Manual";

    /// <summary>
    /// Settings key: UTC moment Phase 2 went live. Written once, the first time ZATCA settings are saved
    /// with ZATCA enabled. Invoices issued before it are never submitted - that is the whole point of go-live.
    /// </summary>
    public const string GoLiveSettingKey = "Zatca.GoLiveUtc";

    private readonly RetailPosDbContext _db;
    private readonly ITaxComplianceModuleService _moduleService;
    private readonly ISystemSettingsService _settingsService;

    /// <summary>Builds the API client; swapped by tests so they never touch the network.</summary>
    internal Func<ZatcaEnvironment, string?, ZatcaApiClient> ApiClientFactory { get; set; } =
        (env, baseUri) => new ZatcaApiClient(env, null, baseUri);

    /// <summary>
    /// The till's own API client, with the long per-call timeout so the one sales operation
    /// can sit out ZATCA's slow sandbox without it abandoning a call that has already gone through.
    /// </summary>
    internal Func<ZatcaEnvironment, string?, ZatcaApiClient> TillApiClientFactory { get; set; } =
        (env, baseUri) => new ZatcaApiClient(env, new HttpClient { Timeout = TillSendTimeout }, baseUri);

    public ZatcaIntegrationService(RetailPosDbContext db, ITaxComplianceModuleService moduleService, ISystemSettingsService settingsService)
    {
        _db = db;
        _moduleService = moduleService;
        _settingsService = settingsService;
    }

    public string ProviderCode => "ZATCA";

    public async Task<ZatcaSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
    {
        var row = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        return row is null ? null : new ZatcaSettingsDto(
            row.IsEnabled, row.Environment, row.Vat, row.Crn, row.CompanyName,
            row.SellerNameEn, row.SellerNameAr, row.CommonName, row.OrganizationName,
            row.BranchName, row.BranchIndustry, row.Street, row.BuildingNumber,
            row.CitySubdivisionName, row.CityName, row.PostalZone, row.PlotIdentification,
            row.DeviceSerialNumber, row.InvoiceTypeMask, row.PricesIncludeVat,
            await IsManualModeAsync(ct) ? ManualMode : AutomaticMode);
    }

    public async Task SaveSettingsAsync(ZatcaSettingsDto dto, CancellationToken ct = default)
    {
        var row = await _db.ZatcaSettings.FirstOrDefaultAsync(ct);
        if (row is null)
        {
            row = new ZatcaSettings();
            _db.ZatcaSettings.Add(row);
        }

        row.IsEnabled = dto.IsEnabled;
        row.Environment = dto.Environment;
        row.Vat = dto.Vat;
        row.Crn = dto.Crn;
        row.CompanyName = dto.CompanyName;
        row.SellerNameEn = dto.SellerNameEn;
        row.SellerNameAr = dto.SellerNameAr;
        row.CommonName = dto.CommonName;
        row.OrganizationName = dto.OrganizationName;
        row.BranchName = dto.BranchName;
        row.BranchIndustry = dto.BranchIndustry;
        row.Street = dto.Street;
        row.BuildingNumber = dto.BuildingNumber;
        row.CitySubdivisionName = dto.CitySubdivisionName;
        row.CityName = dto.CityName;
        row.PostalZone = dto.PostalZone;
        row.PlotIdentification = dto.PlotIdentification;
        row.DeviceSerialNumber = dto.DeviceSerialNumber;
        row.InvoiceTypeMask = dto.InvoiceTypeMask;
        row.PricesIncludeVat = dto.PricesIncludeVat;
        await _db.SaveChangesAsync(ct);

        // The site-wide operation mode lives in SystemSettings (the same place the rest of the app
        // puts its switches), not in the ZatcaSettings row.
        await _settingsService.SetValueAsync(
            SubmissionModeSettingKey, dto.SubmissionMode == ManualMode ? ManualMode : AutomaticMode, ct);

        // Go live once, and never again - this is the property that keeps pre-go-live invoices
        // out of the submission queue.
        if (dto.IsEnabled
            && string.IsNullOrWhiteSpace(await _settingsService.GetValueAsync(GoLiveSettingKey, ct)))
        {
            // The round-trip "o" format keeps the UTC kind and full precision, so the stored
            // go-live moment parses back to the exact instant it was written.
            await _settingsService.SetValueAsync(GoLiveSettingKey, DateTime.UtcNow.ToString("o"), ct);
        }
    }

    private async Task<EngineContext> BuildContextAsync(CancellationToken ct, bool atTill = false)
    {
        // All settings reads take the first ZatcaSettings row, so the settings are treated as a
        // single row.
        var row = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("ZATCA has not been configured yet - fill in the company/VAT settings first.");

        var company = BuildCompanySettings(row);
        var env = ZatcaEnvironmentExtensions.Parse(company.Environment);
        var storageDir = await GetStorageDirectoryAsync(ct);
        var paths = new ZatcaPaths(storageDir, env, company.NormalizedVat);
        var store = new FileStore(paths);
        // Only till operations get the client with the long per-call timeout; onboarding and
        // compliance calls use ApiClientFactory.
        var baseUri = await _settingsService.GetValueAsync(GatewayBaseUriSettingKey, ct);
        var api = atTill ? TillApiClientFactory(env, baseUri) : ApiClientFactory(env, baseUri);
        var tracker = new ComplianceTracker(paths, env, company.NormalizedVat);
        var onboarding = new OnboardingService(store, api, tracker);
        var stateStore = new ZatcaSqlStateStore(_db);
        return new EngineContext(company, env, store, api, tracker, onboarding, stateStore, storageDir);
    }

    private static CompanySettings BuildCompanySettings(ZatcaSettings s) => new()
    {
        Environment = s.Environment,
        Vat = s.Vat,
        Crn = s.Crn,
        CompanyName = s.CompanyName,
        SellerNameEn = s.SellerNameEn,
        SellerNameAr = s.SellerNameAr,
        CommonName = s.CommonName,
        OrganizationName = s.OrganizationName,
        BranchName = s.BranchName,
        BranchIndustry = s.BranchIndustry,
        Street = s.Street,
        BuildingNumber = s.BuildingNumber,
        CitySubdivisionName = s.CitySubdivisionName,
        CityName = s.CityName,
        PostalZone = s.PostalZone,
        PlotIdentification = s.PlotIdentification,
        DeviceSerialNumber = s.DeviceSerialNumber,
        InvoiceTypeMask = s.InvoiceTypeMask
    };

    // ---------------- Storage folder ----------------

    public async Task<ZatcaStorageChangeDto> SetStorageDirectoryAsync(string folder, CancellationToken ct = default)
    {
        // The current location, from the setting or the default, so the new one can be checked against it.
        var current = Path.GetFullPath(await GetStorageDirectoryAsync(ct));
        // A blank folder resets to the default location; the check below still applies, and the
        // default is already a full path.
        var trimmed = string.IsNullOrWhiteSpace(folder) ? DefaultStorageDirectory() : folder.Trim();
        // A relative path would resolve against the process's working directory, which differs
        // between runs, so only fully qualified paths are accepted.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            throw new InvalidOperationException(
                @"Choose a full folder path, for example D:\ArabianPOS\ZATCA or \\SERVER\Share\ZATCA.");
        }

        var target = Path.GetFullPath(trimmed);
        var copied = 0;
        var usedExisting = false;
        // The comparison ignores case and a trailing backslash, so "D:\Data\" and "d:\data" count
        // as the same folder; choosing the current folder again copies nothing and only rewrites
        // the setting.
        if (!string.Equals(current.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            // The folder is created and probed only when it changes, so saving the current folder
            // again never fails on a write test.
            Directory.CreateDirectory(target);

            // The folder must really take writes: a quick round trip that fails on a wrong path or a
            // read-only share is far better than the next ZATCA call discovering it.
            var probe = Path.Combine(target, ".write-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"This computer cannot write to {target}: {ex.Message}");
            }

            // A folder that already holds ZATCA data is used straight away: copying one till's
            // certificates and invoice counters over another's is exactly how counters get mixed up.
            // Anything else, the current folder's `zatca` and `zatca-backup` trees are copied - the
            // queue, the signing certificates and the evidence survive the move. Existing files in
            // the new place are left alone.
            usedExisting = Directory.Exists(Path.Combine(target, "zatca"))
                && Directory.EnumerateFiles(Path.Combine(target, "zatca"), "*", SearchOption.AllDirectories).Any();
            // A target whose zatca tree holds at least one file is adopted as is and nothing is
            // copied; an empty or missing zatca tree counts as fresh, so the current data is
            // copied into it.
            if (!usedExisting)
            {
                foreach (var tree in new[] { "zatca", "zatca-backup" })
                {
                    var source = Path.Combine(current, tree);
                    if (!Directory.Exists(source))
                    {
                        continue;
                    }

                    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        var destination = Path.Combine(target, tree, Path.GetRelativePath(source, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        // Files already at the destination are never overwritten, so a retried
                        // move only fills in what is missing and copied counts just the new files.
                        if (!File.Exists(destination))
                        {
                            // Copy then move, so a half-copied file never sits at its final name.
                            File.Copy(file, destination + ".tmp", overwrite: true);
                            // If a leftover .tmp from an earlier failed copy exists, the overwrite
                            // above replaces it; the move fails if another process creates the
                            // destination in between.
                            File.Move(destination + ".tmp", destination);
                            copied++;
                        }
                    }
                }
            }
        }

        // Blank the setting when the target is the default, so the row means "not configured" again.
        var stored = string.Equals(
            target.TrimEnd('\\'),
            DefaultStorageDirectory().TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase) ? "" : target;
        await _settingsService.SetValueAsync(StorageDirectorySettingKey, stored, ct);
        return new ZatcaStorageChangeDto(target, copied, usedExisting);
    }

    private static string DefaultStorageDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ArabianPOS", "zatca-data");

    /// <summary>The folder for this till's ZATCA files: the office's setting, else the shared ProgramData folder.</summary>
    public async Task<string> GetStorageDirectoryAsync(CancellationToken ct = default)
    {
        var configured = await _settingsService.GetValueAsync(StorageDirectorySettingKey, ct);
        return string.IsNullOrWhiteSpace(configured) ? DefaultStorageDirectory() : configured;
    }

    /// <summary>The always-required Settings screen fields, before any ZATCA call is made.</summary>
    internal static List<string> CheckCompany(CompanySettings c)
    {
        var problems = new List<string>();
        var vat = c.NormalizedVat;
        if (string.IsNullOrWhiteSpace(c.Vat))
        {
            problems.Add("Enter the company's VAT number.");
        }
        else if (vat.Length != 15 || vat[0] != '3' || vat[^1] != '3')
        {
            problems.Add($"The VAT number {c.Vat.Trim()} is not valid: it must be 15 digits, starting and ending with 3.");
        }

        if (string.IsNullOrWhiteSpace(c.Crn))
        {
            problems.Add("Enter the commercial registration (CR) number: every invoice carries it as the seller's ID.");
        }

        if (string.IsNullOrWhiteSpace(c.CompanyName))
        {
            problems.Add("Enter the company name.");
        }

        if (string.IsNullOrWhiteSpace(c.SellerNameAr) && string.IsNullOrWhiteSpace(c.SellerNameEn))
        {
            problems.Add("Enter the seller name (Arabic or English) exactly as registered with ZATCA.");
        }

        if (string.IsNullOrWhiteSpace(c.CommonName))
        {
            problems.Add("Enter the Common Name: the name of this POS unit in the ZATCA certificate.");
        }

        if (string.IsNullOrWhiteSpace(c.BranchIndustry))
        {
            problems.Add("Enter the business category (industry), for example Retail.");
        }

        if (string.IsNullOrWhiteSpace(c.Street))
        {
            problems.Add("Enter the street of the national address.");
        }

        if (!IsDigitsOfLength(c.BuildingNumber, 4))
        {
            problems.Add("The building number of the national address must be exactly 4 digits.");
        }

        if (string.IsNullOrWhiteSpace(c.CitySubdivisionName))
        {
            problems.Add("Enter the district of the national address.");
        }

        if (string.IsNullOrWhiteSpace(c.CityName))
        {
            problems.Add("Enter the city of the national address.");
        }

        if (!IsDigitsOfLength(c.PostalZone, 5))
        {
            problems.Add("The postal code of the national address must be exactly 5 digits.");
        }

        var mask = (c.InvoiceTypeMask ?? "").Trim();
        // An empty mask passes. Otherwise it must be four 0/1 characters and the first two cannot
        // both be 0, so "0011" is refused while "1100" and "0100" pass.
        if (mask.Length > 0 && (mask.Length != 4 || mask.Any(ch => ch != '0' && ch != '1') || mask[..2] == "00"))
        {
            problems.Add("The invoice type must be 4 digits of 0 and 1 (1100 = tax and simplified invoices).");
        }

        var serial = NormalizeKey(c.DeviceSerialNumber);
        // Both numbers are compared after the same sanitising, so a serial that only adds
        // separators around the VAT or CR still matches and is refused. Blank VAT or CR values are
        // skipped, because an empty string is contained in every serial.
        if (serial.Length > 0
            && ((vat.Length > 0 && serial.Contains(vat)) || (NormalizeKey(c.Crn).Length > 0 && serial.Contains(NormalizeKey(c.Crn)))))
        {
            problems.Add("The device serial number must be unique to this till and branch, but it contains the company's VAT or CR number, which is the same everywhere. Change it, or leave it blank to have one made.");
        }

        return problems;
    }

    public async Task<ZatcaOnboardingStatusDto> GetOnboardingStatusAsync(CancellationToken ct = default)
    {
        var folder = "";
        try
        {
            folder = await GetStorageDirectoryAsync(ct);
            var row = await _db.ZatcaSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            if (row is null)
            {
                const string problem = "Fill in the ZATCA Settings screen first (company, VAT and national address).";
                return new ZatcaOnboardingStatusDto(false, "", "", false, false, false, false,
                    new[] { problem }, problem, new[] { problem }, null, false, null, folder, false);
            }

            var company = BuildCompanySettings(row);
            var problems = CheckCompany(company);
            var env = ZatcaEnvironmentExtensions.Parse(company.Environment);
            var vat = company.NormalizedVat;
            // CheckCompany has already added a VAT problem in this case, so problems[0] exists.
            if (vat.Length == 0)
            {
                // The per-company folder needs a VAT number; without one there is nothing to look at yet.
                return new ZatcaOnboardingStatusDto(false, env.Name(), "", false, false, false, false,
                    problems, problems[0], problems, null, false, null, folder, false);
            }

            var paths = new ZatcaPaths(folder, env, vat);
            var store = new FileStore(paths);
            var tracker = new ComplianceTracker(paths, env, vat);
            var recorded = tracker.Load().Checks;
            var checks = ComplianceSamples
                .Select(s => recorded.TryGetValue(s.Key, out var e)
                    ? new ZatcaComplianceCheckResultDto(s.Key, s.Title, e.Passed, e.Status ?? "")
                    : new ZatcaComplianceCheckResultDto(s.Key, s.Title, false, "Not run"))
                .ToList();
            // The checks count as passed only alongside a compliance CSID; results recorded under
            // an earlier certificate are ignored once it is cleared.
            var allPassed = store.HasComplianceCsid && tracker.AllRequiredPassed();
            var expires = store.HasProductionCsid ? store.ProductionCertificateNotAfterUtc() : null;
            // A certificate whose expiry moment has been reached counts as expired.
            var expired = expires.HasValue && expires.Value <= DateTime.UtcNow;

            var queueReachable = false;
            try
            {
                await new ZatcaSqlStateStore(_db).GetStateAsync(vat, env.Name());
                queueReachable = true;
            }
            catch
            {
                // Reported as not reachable; the rest of the checklist is not affected.
            }

            var nextSteps = new List<string>(problems);
            if (!store.HasCsr)
            {
                nextSteps.Add("Step 1: generate the CSR.");
            }
            else if (!store.HasComplianceCsid)
            {
                nextSteps.Add("Step 2: request the compliance CSID with a fresh OTP.");
            }
            else if (!allPassed)
            {
                nextSteps.Add("Step 3: all 6 compliance checks must pass.");
            }
            else if (!store.HasProductionCsid)
            {
                nextSteps.Add("Step 4: request the production CSID.");
            }

            // The expiry note is added on top of any step, because an expired certificate still
            // shows as present and no step would be listed otherwise.
            if (expired)
            {
                nextSteps.Add("The production certificate has expired: onboard again (steps 1 to 4) with a new OTP.");
            }

            // Ready depends on the production certificate and clean settings only; an unreachable
            // queue or failed compliance checks do not block it.
            var ready = problems.Count == 0 && store.HasProductionCsid && !expired;
            var headline = ready
                ? $"Ready: VAT {vat} is onboarded in {env.Name()}."
                : $"Not ready for VAT {vat} in {env.Name()}.";

            return new ZatcaOnboardingStatusDto(ready, env.Name(), vat,
                store.HasPrivateKey, store.HasComplianceCsid, store.HasProductionCsid, queueReachable,
                nextSteps, headline, problems, checks, allPassed && !store.HasProductionCsid,
                expires, paths.Root, store.HasCsr);
        }
        catch (Exception ex)
        {
            return new ZatcaOnboardingStatusDto(false, "", "", false, false, false, false,
                new[] { ex.Message }, "Could not check ZATCA onboarding status: " + ex.Message,
                null, null, false, null, folder, false);
        }
    }

    /// <summary>Refuse with the full list so the office fixes everything in one pass.</summary>
    private static void EnsureCompanyComplete(CompanySettings company)
    {
        var problems = CheckCompany(company);
        if (problems.Count > 0)
        {
            throw new InvalidOperationException("Fix these on the ZATCA Settings screen first:\n- " + string.Join("\n- ", problems));
        }
    }

    // ---------------- Onboarding ----------------

    public async Task GenerateCsrAsync(bool replaceIssuedCertificates = false, CancellationToken ct = default)
    {
        var ctx = await BuildContextAsync(ct);
        EnsureCompanyComplete(ctx.Company);
        // Both kinds of issued certificate are tied to the current key, so replacing the key needs
        // explicit confirmation when either exists.
        var hasIssued = ctx.Store.HasComplianceCsid || ctx.Store.HasProductionCsid;
        if (hasIssued && !replaceIssuedCertificates)
        {
            throw new InvalidOperationException(
                ctx.Store.HasProductionCsid
                    ? "This till already has a production certificate. A new CSR replaces its key, and sales cannot be signed until steps 2 to 4 are done again. Confirm the renewal to continue."
                    : "A compliance certificate already exists. A new CSR replaces its key, so steps 2 and 3 must be done again. Confirm to continue.");
        }

        // The backup is taken before the issued certificates are cleared and before the new key is
        // written, so the old key and certificates survive in it.
        if (ctx.Store.HasPrivateKey)
        {
            BackUpCertificateFolder(ctx);
        }

        if (hasIssued)
        {
            ctx.Store.ClearIssuedCertificates();
        }

        ctx.Onboarding.GenerateCsr(ctx.Company);
    }

    /// <summary>
    /// Copies the certificate folder aside before a renewing CSR replaces it, named by environment,
    /// VAT and time. Losing the private key and the certificates means onboarding again with a fresh
    /// OTP from the portal, so this backup is taken automatically.
    /// </summary>
    private static string BackUpCertificateFolder(EngineContext ctx)
    {
        var source = new DirectoryInfo(ZatcaFolderOf(ctx));
        // Three levels up from the per-company folder; the backup sits in a zatca-backup tree
        // beside zatca, which the storage move also copies.
        var backup = Path.Combine(source.Parent!.Parent!.Parent!.FullName,
            "zatca-backup",
            $"{ctx.Env.Name()}-{ctx.Company.NormalizedVat}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backup);
        foreach (var file in source.GetFiles())
        {
            // Only the top-level files are copied, not subfolders.
            file.CopyTo(Path.Combine(backup, file.Name), overwrite: false);
        }

        return backup;
    }

    private static string ZatcaFolderOf(EngineContext ctx)
        => new ZatcaPaths(ctx.StorageDirectory, ctx.Env, ctx.Company.NormalizedVat).Root;

    public async Task RequestComplianceCsidAsync(string otp, CancellationToken ct = default)
    {
        var ctx = await BuildContextAsync(ct);
        EnsureCompanyComplete(ctx.Company);
        // A null OTP becomes empty and then fails the six-digit check, so a missing code gets the
        // same message as a wrong one.
        otp = (otp ?? "").Trim();
        if (otp.Length != 6 || !otp.All(char.IsDigit))
        {
            throw new InvalidOperationException(
                "The OTP is the 6-digit code from the Fatoora portal (Onboard new solution unit). It is valid for about one hour.");
        }

        if (!ctx.Store.HasCsr)
        {
            throw new InvalidOperationException("Generate the CSR first (step 1).");
        }

        ctx.Company.Otp = otp;
        await ctx.Onboarding.RequestComplianceCsidAsync(ctx.Company);
        // A new compliance certificate makes earlier check results meaningless, so they are
        // cleared only after the request succeeds; a failed request keeps them.
        ctx.Store.ClearComplianceChecks();
    }

    public async Task<IReadOnlyList<ZatcaComplianceCheckResultDto>> RunComplianceChecksAsync(CancellationToken ct = default)
    {
        var ctx = await BuildContextAsync(ct);
        EnsureCompanyComplete(ctx.Company);
        if (!ctx.Store.HasCsr)
        {
            throw new InvalidOperationException("Generate the CSR first (step 1), then request the compliance CSID (step 2).");
        }

        if (!ctx.Store.HasComplianceCsid)
        {
            throw new InvalidOperationException("There is no compliance certificate yet: request the compliance CSID with the OTP first (step 2).");
        }

        var processor = new InvoiceProcessor(ctx.Company, ctx.Store, ctx.Api);
        var zatcaService = new ZatcaService(ctx.Store, ctx.Api, processor, ctx.StateStore);
        // The checks share the invoice chain state with live sales, so they run under the chain
        // lock to keep the counter and previous-hash sequence consistent.
        return await WithChainLockAsync(ctx, async () =>
        {
            var results = new List<ZatcaComplianceCheckResultDto>();
            foreach (var (key, title, file) in ComplianceSamples)
            {
                var invoice = LoadSampleInvoice(file);
                // The state is read again for each sample, because each submitted check advances
                // the chain the next one builds on.
                var state = await ctx.StateStore.GetStateAsync(ctx.Company.NormalizedVat, ctx.Env.Name());
                var r = await zatcaService.RunComplianceCheckAsync(invoice, state);
                // Each result is recorded as soon as it arrives, so a failure part way through
                // keeps the checks already run.
                ctx.Tracker.Record(key, new ComplianceCheckEntry
                {
                    Title = title,
                    Passed = r.Success,
                    Status = r.Status,
                    InvoiceNumber = invoice.InvoiceNumber,
                    Uuid = r.InvoiceUuid,
                    CheckedAt = DateTime.UtcNow
                });
                results.Add(new ZatcaComplianceCheckResultDto(key, title, r.Success, r.Status));
            }

            return results;
        }, ct);
    }
}
