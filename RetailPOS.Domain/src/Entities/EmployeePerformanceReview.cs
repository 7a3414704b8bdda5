/*
 * Entity for one dated rating and comments given to an employee by the reviewing user.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class EmployeePerformanceReview : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public DateTime ReviewDate { get; set; }
    public int ReviewerUserId { get; set; }
    /// <summary>
    /// A plain integer, with no range set here.
    /// </summary>
    public int Rating { get; set; }
    public string? Comments { get; set; }
}
