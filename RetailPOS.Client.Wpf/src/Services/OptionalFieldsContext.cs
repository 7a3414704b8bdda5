using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Domain.Common;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Read accessor over the optional-field toggles (Settings → Optional Fields),
/// so screens don't repeat the fetch-and-parse of each field's setting key.
///
/// A failed read falls back to false, so a lookup hiccup never turns a field optional.
/// </summary>
public class OptionalFieldsContext
{
    private readonly ISystemSettingsApiClient _settings;

    /// <summary>
    /// Unlike the other services, this takes the ISystemSettingsApiClient interface directly.
    /// </summary>
    public OptionalFieldsContext(ISystemSettingsApiClient settings) => _settings = settings;

    /// <summary>Whether <paramref name="field"/> (a <see cref="OptionalFields"/> code) is optional here.</summary>
    public async Task<bool> IsOptionalAsync(string field)
    {
        try
        {
            // The field code maps to its own setting key; the exact on value is decided by
            // OptionalFields.IsOn.
            return OptionalFields.IsOn(await _settings.GetValueAsync(OptionalFields.SettingKey(field)));
        }
        catch
        {
            // Any read failure means required, so a field never becomes optional by mistake.
            return false;
        }
    }

    /// <summary>Every field's toggle in one pass — for screens with several optional columns.</summary>
    public async Task<Dictionary<string, bool>> GetAllAsync()
    {
        var result = new Dictionary<string, bool>();
        foreach (var d in OptionalFields.All)
            result[d.Code] = await IsOptionalAsync(d.Code);
        return result;
    }

    /// <summary>Writes this branch's toggle — used by the Optional Fields settings card.</summary>
    public Task SetAsync(string field, bool optional)
        => _settings.SetValueAsync(OptionalFields.SettingKey(field), optional ? "true" : "false");
}
