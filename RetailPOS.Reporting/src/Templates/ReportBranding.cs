using System.Linq;

namespace RetailPOS.Reporting.Templates;

/// <summary>
/// Makes a report's own footer line reflect the active brand.
///
/// The FastReport templates carry a hard-coded footer line beginning "Software by". The line is
/// authored inside the .frx file, so it is replaced with
/// <see cref="RetailPOS.Domain.Branding.AppBrand"/>'s footer at the point the report is built.
///
/// It is applied to every text object in the report rather than to one named object, so it holds
/// across all the template sets without each having to be edited separately.
/// </summary>
public static class ReportBranding
{
    public static void Apply(FastReport.Report report)
    {
        foreach (var text in report.AllObjects.OfType<FastReport.TextObject>())
        {
            // Leading whitespace is ignored and the match is case-insensitive, so "  software by
            // …" is replaced too.
            if (text.Text.TrimStart().StartsWith("Software by", StringComparison.OrdinalIgnoreCase))
                text.Text = RetailPOS.Domain.Branding.AppBrand.SoftwareFooter;
        }
    }
}
