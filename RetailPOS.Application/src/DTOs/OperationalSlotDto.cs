/*
 * Holds an operational date, its shift number out of ShiftsPerDay, and a separate live day.
 */
namespace RetailPOS.Application.DTOs
{
    public record OperationalSlotDto(
        DateTime OperationalDate,
        int ShiftNo,
        int ShiftsPerDay,
        DateTime LiveDay);
}
