namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// Source loaders for the Report Studio.
/// </summary>
internal static partial class StudioSources
{
    /// <summary>One fuel-delivery row.</summary>
    internal sealed record FuelDeliveryRow(
        string DeliveryNo,
        DateTime Date,
        string TripNo,
        string Tanker,
        string Driver,
        string Station,
        string Product,
        decimal Litres,
        decimal? Meter,
        decimal Rate,
        decimal Discount,
        string Status);
}
