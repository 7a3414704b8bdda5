/*
 * Carries an optional module's code, display text, and separate availability and enabled flags.
 */
namespace RetailPOS.Application.DTOs;

public record OptionalModuleDto(
    string ModuleCode,
    string DisplayName,
    string Description,
    bool IsAvailable,
    bool IsEnabled
);
