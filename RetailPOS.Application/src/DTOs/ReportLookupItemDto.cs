namespace RetailPOS.Application.DTOs;

/// <summary>Generic id+name pair - populates the filter combos (customer, supplier, product, ...).</summary>
public record ReportLookupItemDto(int Id, string Name);
