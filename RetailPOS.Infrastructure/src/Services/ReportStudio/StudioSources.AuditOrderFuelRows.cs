using System.Runtime.CompilerServices;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
    // ==================== HR / payroll ====================

#if LEGACY_DUPLICATE // another version of PayrollRow (init-only); the positional record in StudioSources.MoneyAndStaffRows.cs is what the payroll loader builds
    internal sealed record PayrollRow
    {
        /// <summary>
        /// Properties use init setters with empty-string defaults, so a row built with an object
        /// initializer that skips a text field still carries "" rather than null. Being a record,
        /// two rows with equal values compare equal.
        /// </summary>
        public string Month { get; init; } = "";
        public string Employee { get; init; } = "";
        public string Department { get; init; } = "";
        public string Designation { get; init; } = "";
        public decimal Basic { get; init; }
        public decimal Allowances { get; init; }
        public decimal Deductions { get; init; }
        public decimal Net { get; init; }
        public string Status { get; init; } = "";
        /// <summary>
        /// Null when the row has no payment date.
        /// </summary>
        public DateTime? PaidDate { get; init; }
        public int Present { get; init; }
        public int Absent { get; init; }
        public int Leave { get; init; }
    }
#endif

    // ==================== Audit ====================

    internal sealed record AuditRow(
        DateTime Time, string User, string Module, string Action, string RecordType, int RecordId);

    // ==================== Restaurant ====================

    internal sealed record OrderRow(
        string OrderNo, DateTime OpenedAt, DateTime? SettledAt,
        string Type, string Status, string Table, string Section,
        string Waiter, int Guests, int Items, decimal Value);

    // ==================== Fuel ====================

    internal sealed record NozzleRow(
        DateTime OpenedAt, int Shift, string Pump, string Nozzle, string Product,
        decimal Opening, decimal? Closing, decimal Rate);

    /// <summary>
    /// Meter and the nozzle Closing are nullable, so a row can exist before that reading is taken;
    /// any derived quantity must handle null.
    /// </summary>
    internal sealed record FuelDeliveryRow(
        string DeliveryNo, DateTime Date, string TripNo, string Tanker, string Driver,
        string Station, string Product, decimal Litres, decimal? Meter, decimal Rate,
        decimal Discount, string Status);
}
