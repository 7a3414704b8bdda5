namespace RetailPOS.Application.Services;

/// <summary>
/// Per-company key/value settings, with values stored as plain strings.
/// </summary>
public interface ISystemSettingsService
{
    /// <summary>Value for <paramref name="key"/>, or null if the key has never been saved.</summary>
    Task<string?> GetValueAsync(string key, CancellationToken ct = default);

    /// <summary>Upserts the value for <paramref name="key"/> for this company (the company is
    /// resolved by the implementation from the current licence file's <c>CompanyId</c>).</summary>
    Task SetValueAsync(string key, string value, CancellationToken ct = default);

    /// <summary>All stored setting key/value pairs for this company.</summary>
    Task<Dictionary<string, string?>> GetAllAsync(CancellationToken ct = default);
}
