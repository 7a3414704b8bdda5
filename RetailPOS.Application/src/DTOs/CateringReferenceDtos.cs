namespace RetailPOS.Application.DTOs;

/// <summary>إدخال في قائمة استرجاعية (مثلاً: حالات التأكيد، أنواع الفعاليات).</summary>
public record CateringOptionDto(int Id, string Name);

/// <summary>قاعة ضيافة.</summary>
public record CateringVenueDto(
    int Id, string Name, bool IsOwnHall,
    int Capacity, string? Address, string? Phone, bool IsActive);

/// <summary>بيانات إضافة/تعديل قاعة.</summary>
public record UpsertCateringVenueDto(
    int Id,
    string Name,
    bool IsOwnHall,
    int Capacity,
    string? Address,
    string? Phone,
    bool IsActive = true);

/// <summary>إعدادات ضيافة موحّدة.</summary>
public record CateringSettingsDto(
    int MaxEventsPerDay,
    int MaxGuestsPerDay,
    decimal MinAdvancePct,
    int? TaxRateId,
    string? QuotationTerms,
    int DefaultPersonsPerThaal,
    int DefaultPersonsPerDeg,
    string? ChecklistTemplate);

/// <summary>مادة قابلة للاختيار في إنشاء عرض السعر (منتج أو خدمة).</summary>
public record CateringProductOptionDto(
    int Id,
    string Code,
    string Name,
    string? UnitName,
    decimal CostPrice);
