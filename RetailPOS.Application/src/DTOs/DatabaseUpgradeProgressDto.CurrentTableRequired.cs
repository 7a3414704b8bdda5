/*
 * Reports upgrade progress: stage name, tables done out of total, and the current table.
 */
namespace RetailPOS.Application.DTOs
{
    public record DatabaseUpgradeProgressDto(
        string Stage,
        int TablesDone,
        int TablesTotal,
        string CurrentTable);
}
