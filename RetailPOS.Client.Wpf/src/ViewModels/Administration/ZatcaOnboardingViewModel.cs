/*
 * Drives the onboarding screen by turning each button into a server call and then reloading the
 * till's status. Every command goes through RunExclusiveAsync, so only one operation holds the
 * gate at a time. The four edit steps each check the Zatca edit permission, set IsBusy, call the
 * API, and on success post a message and reload the status. RefreshStatusAsync copies the status
 * DTO into the bindable properties and collections and derives the certificate warning text.
 * Failures never propagate and end up as StatusMessage text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Client.Wpf.Services;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// Walks a till through ZATCA onboarding: generate the certificate signing request, request
/// the compliance CSID (OTP from the Fatoora portal), run the six compliance checks and
/// request the production CSID - all via the server.
/// </summary>
public partial class ZatcaOnboardingViewModel : ObservableObject
{
    private readonly IZatcaApiClient _zatcaApi;
    /// <summary>
    /// Consulted by EnsureCanEdit at the start of each of the four server-changing steps; refresh
    /// needs no permission.
    /// </summary>
    private readonly PermissionContext _permissions;

    /// <summary>
    /// Serialises this view model's operations so that only one call to the server runs at a time
    /// (WPF awaits yield the thread, so several could otherwise be in flight at once).
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);

    public ZatcaOnboardingViewModel(IZatcaApiClient zatcaApi, PermissionContext permissions)
    {
        _zatcaApi = zatcaApi;
        _permissions = permissions;
        // The first status load is started without awaiting. It runs through the gate, so a
        // command clicked before it finishes waits behind it. RefreshStatusAsync catches its own
        // exceptions, so the discarded task reports failures through StatusMessage.
        _ = RunExclusiveAsync(RefreshStatusAsync);
    }

    private async Task RunExclusiveAsync(Func<Task> operation)
    {
        // With a count of one, a second caller waits here until Release. The release sits in
        // finally so a throwing operation cannot leave the gate shut.
        await _dbGate.WaitAsync();
        try { await operation(); }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Returns false and puts an explanation in StatusMessage instead of throwing, so callers
    /// simply return.
    /// </summary>
    private bool EnsureCanEdit()
    {
        if (_permissions.CanEdit(PermissionModule.Zatca)) return true;
        StatusMessage = "You don't have permission to run ZATCA onboarding.";
        return false;
    }

    private async Task RefreshStatusAsync()
    {
        try
        {
            ZatcaOnboardingStatusDto status = await _zatcaApi.GetOnboardingStatusAsync();
            IsReady = status.IsReady;
            HasPrivateKey = status.HasPrivateKey;
            HasComplianceCsid = status.HasComplianceCsid;
            HasProductionCsid = status.HasProductionCsid;
            Environment = status.Environment;
            VatNumber = status.VatNumber;
            Message = status.Message;
            // MissingItemsText keeps every missing item, while the MissingItems list drops those
            // also reported as problems, so each appears once on screen. Example: missing {A,B}
            // and problems {B} give MissingItems [A], Problems [B] and text "A\nB".
            MissingItemsText = string.Join("\n", status.MissingItems);
            MissingItems.Clear();
            // When Problems is null, the null-conditional yields null, and null != true holds, so
            // every missing item is kept.
            foreach (var m in status.MissingItems.Where(m => status.Problems?.Contains(m) != true)) MissingItems.Add(m);
            Problems.Clear();
            foreach (var p in status.Problems ?? Array.Empty<string>()) Problems.Add(p);
            HasProblems = Problems.Count > 0;
            CanRequestProduction = status.CanRequestProduction;
            StorageFolder = status.StorageFolder ?? string.Empty;
            ComplianceResults.Clear();
            // Check rows are reloaded only once a compliance CSID exists; otherwise the list stays
            // cleared.
            if (status.HasComplianceCsid)
                foreach (var r in status.Checks ?? Array.Empty<ZatcaComplianceCheckResultDto>())
                    ComplianceResults.Add(new ZatcaComplianceCheckRowViewModel(r));
            // Converted to local time so it compares against DateTime.Now and prints as a local
            // date.
            DateTime? expires = status.ProductionCertificateExpiresUtc?.ToLocalTime();
            // True for any expiry less than 30 days away, including one already past. Example: 10
            // days left gives a warning with "ends on" text, 60 days gives no warning with "valid
            // until", and a past date gives the warning with "expired" text. No expiry gives false
            // and empty text.
            CertificateWarning = expires is { } e && e < DateTime.Now.AddDays(30);
            CertificateText = expires is { } expiry
                ? expiry < DateTime.Now
                    ? $"The production certificate expired on {expiry:yyyy-MM-dd}: ZATCA refuses invoices until it is renewed (steps 1 to 4 with a new OTP)."
                    : CertificateWarning
                        ? $"The production certificate ends on {expiry:yyyy-MM-dd}: renew it before then (steps 1 to 4 with a new OTP)."
                        : $"Production certificate valid until {expiry:yyyy-MM-dd}."
                : string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not check ZATCA onboarding status: " + ex.Message;
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RunExclusiveAsync(RefreshStatusAsync);

    [RelayCommand]
    private Task GenerateCsrAsync() => RunExclusiveAsync(GenerateCsrCoreAsync);

    private async Task GenerateCsrCoreAsync()
    {
        if (!EnsureCanEdit()) return;
        bool recreate = false;
        // Confirmation is asked only when a CSID already exists; the default button is No, and any
        // answer but Yes cancels. Only after Yes is recreate sent as true.
        if (HasProductionCsid || HasComplianceCsid)
        {
            if (AppDialog.Show(
                    HasProductionCsid
                        ? "This till already has a ZATCA production certificate.\n\n" +
                          "A new CSR replaces its private key. From that moment sales cannot be signed for ZATCA until " +
                          "steps 2, 3 and 4 are done again with a new OTP (they wait in the ZATCA queue and are issued afterwards).\n\n" +
                          "The current certificate folder is copied to a backup first.\n\nRenew the certificate now?"
                        : "A compliance certificate already exists.\n\n" +
                          "A new CSR replaces its private key, so steps 2 and 3 must be done again with a new OTP. " +
                          "The current folder is copied to a backup first.\n\nGenerate a new CSR?",
                    "ZATCA", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            recreate = true;
        }
        // Set only after the permission and dialog checks, so a cancelled step never shows as
        // busy.
        IsBusy = true;
        try
        {
            await _zatcaApi.GenerateCsrAsync(recreate);
            StatusMessage = "CSR and private key generated.";
            // Called directly rather than through RunExclusiveAsync because this method already
            // holds the gate. SemaphoreSlim is not reentrant, so going through the gate again
            // would wait forever.
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not generate the CSR: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task RequestComplianceCsidAsync() => RunExclusiveAsync(RequestComplianceCsidCoreAsync);

    private async Task RequestComplianceCsidCoreAsync()
    {
        if (!EnsureCanEdit()) return;
        // A null OTP counts as empty, and surrounding spaces are removed. Example: " 123456 "
        // passes, while "12345" or "12a456" are rejected before any server call.
        string code = (Otp ?? "").Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            StatusMessage = "Enter the 6-digit OTP from the Fatoora portal. It is valid for about one hour.";
            return;
        }
        IsBusy = true;
        try
        {
            await _zatcaApi.RequestComplianceCsidAsync(Otp.Trim());
            StatusMessage = "Compliance CSID issued.";
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not request the compliance CSID: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task RunComplianceChecksAsync() => RunExclusiveAsync(RunComplianceChecksCoreAsync);

    private async Task RunComplianceChecksCoreAsync()
    {
        if (!EnsureCanEdit()) return;
        IsBusy = true;
        try
        {
            List<ZatcaComplianceCheckResultDto> results = await _zatcaApi.RunComplianceChecksAsync();
            ComplianceResults.Clear();
            foreach (var r in results) ComplianceResults.Add(new ZatcaComplianceCheckRowViewModel(r));
            // Drives the message choice. Zero failures means all passed, which also covers an
            // empty result list. Failures equal to the result count means every check failed.
            // Anything else reports the count, e.g. 2 failures gives "2 of 6 compliance checks did
            // not pass".
            int failed = results.Count(r => !r.Passed);
            StatusMessage = failed == 0
                ? "All 6 compliance checks passed."
                : failed == results.Count
                    ? "All 6 compliance checks failed together. This usually means the device serial number " +
                      "is the same as another till already onboarded for this company. Give this till its own " +
                      "serial number in ZATCA Settings (or leave it blank), then start again from step 1."
                    : $"{failed} of 6 compliance checks did not pass - see the list below.";
            // The refresh clears ComplianceResults and refills it from status.Checks when a
            // compliance CSID exists, so the rows shown end up being the server's stored results.
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not run the compliance checks: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The button is enabled only while CanRequestProduction is true, as last reported by the
    /// status refresh.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRequestProduction))]
    private Task RequestProductionCsidAsync() => RunExclusiveAsync(RequestProductionCsidCoreAsync);

    private async Task RequestProductionCsidCoreAsync()
    {
        // The permission is checked here as well as via CanExecute, because CanExecute reflects
        // only the server's readiness flag.
        if (!EnsureCanEdit()) return;
        IsBusy = true;
        try
        {
            await _zatcaApi.RequestProductionCsidAsync();
            StatusMessage = "Production CSID issued - ZATCA onboarding is complete.";
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not request the production CSID: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Observable properties
    [ObservableProperty] private bool isReady;
    [ObservableProperty] private bool hasPrivateKey;
    [ObservableProperty] private bool hasComplianceCsid;
    [ObservableProperty] private bool hasProductionCsid;
    [ObservableProperty] private string environment = string.Empty;
    [ObservableProperty] private string vatNumber = string.Empty;
    [ObservableProperty] private string message = string.Empty;
    [ObservableProperty] private string missingItemsText = string.Empty;
    [ObservableProperty] private string otp = string.Empty;
    [ObservableProperty] private string statusMessage;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool hasProblems;
    /// <summary>
    /// Problems reported by the server; HasProblems mirrors whether this list is non-empty after
    /// each refresh.
    /// </summary>
    public ObservableCollection<string> Problems { get; } = new();
    /// <summary>
    /// Missing items that are not also listed under Problems.
    /// </summary>
    public ObservableCollection<string> MissingItems { get; } = new();
    /// <summary>
    /// Raising CanExecuteChanged whenever the refresh changes this flag makes the production button
    /// re-evaluate its enabled state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RequestProductionCsidCommand))]
    private bool canRequestProduction;
    [ObservableProperty] private string certificateText = string.Empty;
    /// <summary>
    /// Set by the refresh when the production certificate expires within 30 days or has already
    /// expired.
    /// </summary>
    [ObservableProperty] private bool certificateWarning;
    [ObservableProperty] private string storageFolder = string.Empty;

    /// <summary>Per-check results from the most recent compliance run; empty until then.</summary>
    public ObservableCollection<ZatcaComplianceCheckRowViewModel> ComplianceResults { get; } = new();
}
