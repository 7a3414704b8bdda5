namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record EmployeeDto(int Id, string Code, string FullName, string? Phone, string? CnicNo, string? Address,
    string? Designation, string? Department, DateTime DateOfJoining, DateTime? DateOfLeaving,
    int? WarehouseId, string? WarehouseName, decimal BasicSalary, int? UserId, bool IsActive);
#endif

       /// <summary>
       /// BasicSalary comes before WarehouseId here, while EmployeeDto puts WarehouseId and
       /// WarehouseName first, so mapping between them by position would misalign those fields.
       /// </summary>
       public record CreateEmployeeDto(string Code, string FullName, string? Phone, string? CnicNo, string? Address,
    string? Designation, string? Department, DateTime DateOfJoining, DateTime? DateOfLeaving,
    decimal BasicSalary, int? WarehouseId, int? UserId, bool IsActive,
    bool IsDeliveryDriver = false, bool IsOrderBooker = false);

public record UpdateEmployeeDto(string Code, string FullName, string? Phone, string? CnicNo, string? Address,
    string? Designation, string? Department, DateTime DateOfJoining, DateTime? DateOfLeaving,
    decimal BasicSalary, int? WarehouseId, int? UserId, bool IsActive);
