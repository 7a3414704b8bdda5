/*
 * Carries new settings for a numbering format: enabled state, prefix, suffix, padding width and
 * reset period.
 */
namespace RetailPOS.Application.DTOs;

public record UpdateNumberingFormatDto(
    bool IsEnabled,
    string Prefix,
    string Suffix,
    int PaddingWidth,
    string ResetPeriod);
