namespace RetailPOS.Application.DTOs;

/// <summary>
/// Numbering format settings for an entity type.
/// </summary>
public record NumberingFormatDto(
    int                  Id,
    string               EntityType,
    bool                 IsEnabled,
    string               Prefix,
    string               Suffix,
    int                  PaddingWidth,
    string               ResetPeriod,
    string?              PreviewNext);
