/*
 * Carries pharmacy settings as a record whose defaults fill any omitted argument, so a call with
 * no arguments gives the baseline values.
 */
namespace RetailPOS.Application.DTOs;
/// <summary>
/// The two rule settings are plain strings, defaulting to Warn and Require, and nothing here checks
/// their values.
/// </summary>
public record PharmacySettingsDto(
    string RxRule = "Warn",
    string ControlledRule = "Require",
    bool RequirePharmacistOnDuty = false,
    int NearExpiryWarnDays = 90,
    int BlockNearExpiryDays = 0,
    bool BlockAboveMrp = true,
    bool AllergyWarnings = true,
    bool PrintLabelsAfterSale = false,
    string? LabelFooter = null,
    int ReorderSalesDays = 30,
    int ReorderCoverDays = 15,
    bool InteractionWarnings = true,
    bool BlockContraindicated = false,
    bool TrackTraceEnabled = true,
    string? TrackTraceAuthority = null,
    string? ShopGln = null);
