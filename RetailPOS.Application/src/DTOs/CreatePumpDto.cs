/*
 * Input record for creating a pump assigned to one warehouse.
 */
namespace RetailPOS.Application.DTOs;

public record CreatePumpDto(string Code, string Name, int WarehouseId, bool IsActive);
