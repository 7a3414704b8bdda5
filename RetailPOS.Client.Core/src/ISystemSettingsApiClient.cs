/*
 * Key-value settings store: read one value (the result may be null), write one, or fetch every
 * pair as a dictionary.
 */
namespace RetailPOS.Client.Core.ApiClient;

public interface ISystemSettingsApiClient
{
    Task<string?> GetValueAsync(string key, CancellationToken ct = default);
    Task SetValueAsync(string key, string value, CancellationToken ct = default);
    Task<Dictionary<string, string>> GetAllAsync(CancellationToken ct = default);
}
