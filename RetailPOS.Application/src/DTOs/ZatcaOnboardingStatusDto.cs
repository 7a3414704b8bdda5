/*
 * Immutable snapshot of ZATCA onboarding readiness, with presence flags for key, CSR, CSIDs and
 * state, plus missing items and optional problems and check results.
 */
using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs
{
    /// <summary>
    /// Parameters from Problems onward have defaults (null or false), so callers may omit them.
    /// </summary>
    public record ZatcaOnboardingStatusDto(
        bool IsReady,
        string Environment,
        string? VatNumber,
        bool HasPrivateKey,
        bool HasComplianceCsid,
        bool HasProductionCsid,
        bool HasState,
        IReadOnlyList<string> MissingItems,
        string? Message,
        IReadOnlyList<string>? Problems = null,
        IReadOnlyList<ZatcaComplianceCheckResultDto>? Checks = null,
        bool CanRequestProduction = false,
        DateTime? ProductionCertificateExpiresUtc = null,
        string? StorageFolder = null,
        bool HasCsr = false);
}
