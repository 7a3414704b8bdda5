namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>Shop-side remote data entry configuration.</summary>
public sealed class RemoteShopConfig
{
    /// <summary>Group base URL, no trailing slash ("https://hub.shop.example").</summary>
    public string HubUrl { get; set; } = "";

    /// <summary>This device's token, issued at enrolment.</summary>
    public string Token { get; set; } = "";

    /// <summary>Group id, Shop.Id in the enrol reply.</summary>
    public string ShopId { get; set; } = "";

    /// <summary>
    /// Display name from the enrol reply, copied into each invitation.
    /// </summary>
    public string ShopName { get; set; } = "";

    /// <summary>This device's id, from enrolment.</summary>
    public int DeviceId { get; set; }

    public string KeyFingerprint { get; set; } = "";
}
