namespace RetailPOS.Client.Wpf.Services;

/// <summary>Builds the owner's day report and sends it where the owner has set up delivery.</summary>
public interface IOwnerReportPublisher
{
    Task<string> BuildReportJsonAsync(CancellationToken ct = default);
    Task<bool> PublishIfConfiguredAsync(CancellationToken ct = default);
}
