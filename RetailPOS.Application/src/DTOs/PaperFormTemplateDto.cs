namespace RetailPOS.Application.DTOs;

/// <summary>Create or update a paper form design.</summary>
public record SavePaperFormTemplateDto(
    int? Id,
    string Name,
    string ProcessType,
    string DesignJson);

/// <summary>A paper form template including its saved layout.</summary>
public record PaperFormTemplateResultDto(
    int Id,
    string Name,
    string ProcessType,
    bool IsActive,
    bool IsBuiltIn,
    string DesignJson);

/// <summary>Summary list item (no layout payload).</summary>
public record PaperFormTemplateListItemDto(
    int Id,
    string Name,
    string ProcessType,
    bool IsActive,
    bool IsBuiltIn);

/// <summary>One available data field, with a suggested label and field type.</summary>
public record AvailableFieldKeyDto(
    string ProcessType,
    string FieldKey,
    string SuggestedLabel,
    string SuggestedFieldType);
