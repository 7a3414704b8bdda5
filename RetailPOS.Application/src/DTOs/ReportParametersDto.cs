namespace RetailPOS.Application.DTOs;

/// <summary>
/// Filters shared by every report. The filter UI only shows the fields the
/// chosen report declares relevant - the rest are simply ignored by the handler.
/// </summary>
public class ReportParametersDto
{
    /// <summary>Range start (inclusive).</summary>
    public DateTime FromDate { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>Range end (inclusive).</summary>
    public DateTime ToDate { get; set; } = DateTime.Today;

    /// <summary>As-of date for balance/snapshot reports.</summary>
    public DateTime AsOfDate { get; set; } = DateTime.Today;

    /// <summary>Narrow to one customer - party statements, receivables aging.</summary>
    public int? CustomerId { get; set; }

    /// <summary>Narrow to one supplier - party statements, payables aging.</summary>
    public int? SupplierId { get; set; }

    /// <summary>Narrow to one product - movements, price history, stock on hand at.</summary>
    public int? ProductId { get; set; }

    /// <summary>Narrow to one category.</summary>
    public int? CategoryId { get; set; }

    /// <summary>Narrow to one brand.</summary>
    public int? BrandId { get; set; }

    /// <summary>Narrow to one warehouse.</summary>
    public int? WarehouseId { get; set; }

    /// <summary>Narrow to one user - audit trail, logins, sales by cashier.</summary>
    public int? UserId { get; set; }

    /// <summary>Narrow to one employee.</summary>
    public int? EmployeeId { get; set; }

    /// <summary>cash / credit / bank / mfs / cheque when filtering by payment mode.</summary>
    public string? PaymentMode { get; set; }

    /// <summary>Window size for "inactive for N days".</summary>
    public int Days { get; set; } = 30;

    /// <summary>Top-N size for ranking reports.</summary>
    public int TopN { get; set; } = 50;

    /// <summary>Free text the audit and staff lists are narrowed by (the Search filter).</summary>
    public string? Search { get; set; }
}
