/*
 * Carries a template product id and up to three option value lists.
 */
namespace RetailPOS.Application.DTOs;

public record CreateVariantsDto(int TemplateProductId, IReadOnlyList<string> Option1, IReadOnlyList<string>? Option2 = null, IReadOnlyList<string>? Option3 = null);
