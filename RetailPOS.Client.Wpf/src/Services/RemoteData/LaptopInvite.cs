/*
 * Holds the values sealed into a laptop invitation: hub address, pairing code, shop identity, key,
 * the user to act as, and expiry text.
 */
namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>What a sealed laptop invitation carries.</summary>
public sealed class LaptopInvite
{
    public int UserId { get; set; }

    public string HubUrl { get; set; } = "";

    public string Code { get; set; } = "";

    public string ShopId { get; set; } = "";

    public string ShopName { get; set; } = "";

    public string Key { get; set; } = "";

    public string UserName { get; set; } = "";

    public string ExpiresAt { get; set; } = "";
}
