/*
 * Carries a new refill allowance for one prescription; the refill interval in days may be null.
 */
namespace RetailPOS.Application.DTOs;

public record SetRefillsDto(
    int PrescriptionId,
    int RefillsAllowed,
    int? RefillIntervalDays
);
