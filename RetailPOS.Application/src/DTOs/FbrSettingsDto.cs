/*
 * Immutable record of FBR settings: enable and sandbox flags, BPosId, token, and seller details.
 */
namespace RetailPOS.Application.DTOs;

public record FbrSettingsDto(
    bool IsEnabled,
    bool IsSandbox,
    string BPosId,
    string SecurityToken,
    string SellerNtnOrCnic,
    string SellerBusinessName,
    string SellerAddress);
