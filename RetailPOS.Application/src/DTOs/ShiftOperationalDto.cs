/*
 * Holds a shift session's operational date, shift number, live flag, and opening, entry and
 * closing timestamps.
 */
namespace RetailPOS.Application.DTOs
{
    public record ShiftOperationalDto(
        int ShiftSessionId, DateTime OperationalDate, int ShiftNo, int ShiftsPerDay,
        bool IsLive, DateTime OpeningAt, DateTime EntryAt, DateTime ClosingAt);
}
