/*
 * Six attendance statuses, valued 0 to 5 in declaration order, from Present through Late.
 */
#nullable enable


namespace RetailPOS.Domain.Entities
{
    public enum AttendanceStatus
    {
        Present = 0,
        Absent = 1,
        Leave = 2,
        HalfDay = 3,
        Holiday = 4,
        Late = 5,
    }

}
