/*
 * Entity for a staff member: identity and contact details, job and basic salary, where they work,
 * an optional login user, and the delivery and order-booking roles with an assigned route.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class Employee : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? CnicNo { get; set; }
    public string? Address { get; set; }
    public string? Designation { get; set; }
    public string? Department { get; set; }
    public DateTime DateOfJoining { get; set; }
    /// <summary>
    /// Nullable; stays null until a leaving date is recorded.
    /// </summary>
    public DateTime? DateOfLeaving { get; set; }
    public decimal BasicSalary { get; set; }
    public int? WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public int? BranchId { get; set; }
    /// <summary>
    /// Optional link to a login user, so an employee can exist without one.
    /// </summary>
    public int? UserId { get; set; }
    public User? User { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// These two flags are independent, so one employee may be both a driver and an order booker.
    /// </summary>
    public bool IsDeliveryDriver { get; set; }
    public bool IsOrderBooker { get; set; }
    public int? AssignedRouteId { get; set; }
    public Route? AssignedRoute { get; set; }
}
