/*
 * Read-side pump record that adds the warehouse name and a nozzle count.
 */
namespace RetailPOS.Application.DTOs;

public record PumpDto(int Id, string Code, string Name, int WarehouseId, string WarehouseName, bool IsActive, int NozzleCount);
