using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Branding;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// The sample catalog (<see cref="DemoSampleData"/>, codes starting DEMO-) from the client's
/// side: whether it is there, removing it, and a one-time offer after the shell opens - to
/// remove it from a licensed database that still holds it, or to load it into an empty one.
/// </summary>
public static class SampleDataActions
{
    private const string OfferedSetting = "Demo.SampleDataOffered";

    public static async Task<bool> ExistsAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        return await DemoSampleData.ExistsAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    public static async Task<SampleRemovalResult> RemoveAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        return await DemoSampleData.RemoveAsync(scope.ServiceProvider.GetRequiredService<RetailPosDbContext>());
    }

    public static bool Confirm() =>
        AppDialog.Show(
            "Remove the sample products, customers and suppliers?\n\nSample records already used in a sale or purchase are kept as ordinary records.",
            "Sample data", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static string Describe(SampleRemovalResult result) =>
        result.TotalKept == 0
            ? $"Sample data removed: {result.ProductsRemoved} product(s), {result.CustomersRemoved} customer(s), {result.SuppliersRemoved} supplier(s)."
            : $"Sample data removed: {result.TotalRemoved} record(s). {result.TotalKept} record(s) already in use were kept as ordinary records.";

    /// <summary>
    /// Asked once per database, never during the demo (whose data is the sample). Any failure
    /// is logged and the offer is not repeated.
    /// </summary>
    public static async Task OfferOnceAsync(IServiceProvider services)
    {
        try
        {
            if (DemoMode.IsActive) return;
            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISystemSettingsApiClient>();
            if (await settings.GetValueAsync(OfferedSetting) == "true") return;
            await settings.SetValueAsync(OfferedSetting, "true");

            var db = scope.ServiceProvider.GetRequiredService<RetailPosDbContext>();
            if (await DemoSampleData.ExistsAsync(db))
            {
                if (!Confirm()) return;
                AppDialog.Show(Describe(await DemoSampleData.RemoveAsync(db)), "Sample data",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (!await db.Products.AnyAsync())
            {
                if (AppDialog.Show("This database has no products yet. Load a sample catalog to try things out?\n\nIt can be removed again from General Settings.",
                        "Sample data", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                await DemoSampleData.SeedAsync(db, AppBrand.IsArabian);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Error("Sample data offer", ex);
        }
    }
}
