namespace RetailPOS.Application.DTOs;

// ── Shortages / Overages Balance per Attendant ────────────────────────────────
public record AttendantBalanceDto(
    int     UserId,
    string  AttendantName,
    decimal TotalShort,
    decimal TotalExcess,
    decimal Recovered,
    decimal WrittenOff,
    decimal Balance,
    int     ShiftsShort);
