namespace RetailPOS.Application.DTOs;

/// <summary>
/// PaymentMode is a plain string, not an enum, so the type system does not catch a misspelled mode.
/// Leaving it out means Cash, and MoneyAccountId stays null.
/// </summary>
public record IssueCouponsDto(
    int? CustomerId, int Count, decimal Value, DateTime? ExpiresOn, string Notes,
    // كيف يُدفع الحزمة: Cash/Bank تقبض فوراً وتدخل الصندوق/حساب البنك (MoneyAccountId لتحديد أيهما)؛
    // Sales يبقى الدَّين للعميل.
    string PaymentMode = "Cash", int? MoneyAccountId = null);

// تقرير سيارات العميل — "السيارات والكميات"
public record VehicleUsageDto(int VehicleId, string Plate, string CustomerName, int Fills,
    decimal Liters, decimal Amount, decimal? KmRun, decimal? LitersPer100Km,
    decimal AvgLitersPerFill, decimal MaxLitersPerFill);

public record DriverCreditDto(string DriverName, string Plate, string CustomerName, int Slips,
    decimal Liters, decimal Amount);

// فاتورة لا تطابق نمط سيارة العميل (قفزة كمية بلا ممشى).
// للمراجعة/الإنذار فقط.
public record VehicleAnomalyDto(int SlipId, DateTime SlipDate, string Plate, string CustomerName,
    decimal Liters, decimal UsualLiters, string Reason);
