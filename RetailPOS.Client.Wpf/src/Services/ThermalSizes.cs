/*
 * Fixed font-size choices for thermal receipt item names and totals.
 */
namespace RetailPOS.Client.Wpf.Services;

public static class ThermalSizes
{
    public static IReadOnlyList<double> NameSizes { get; } = [10, 11, 12, 13, 14, 16, 18, 20, 22];
    public static IReadOnlyList<double> TotalSizes { get; } = [10, 11, 12, 13, 14, 16, 18, 20];
}
