/*
 * Reports whether a database upgrade succeeded, with a message for the outcome.
 */
namespace RetailPOS.Application.DTOs
{
    public record DatabaseUpgradeResultDto(
        bool Success,
        string Message);
}
