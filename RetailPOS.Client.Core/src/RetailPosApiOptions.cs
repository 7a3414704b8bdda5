/*
 * Holds the server base URL, defaulting to a local address.
 */
namespace RetailPOS.Client.Core.ApiClient;

public class RetailPosApiOptions
{
    public string BaseUrl { get; set; } = "http://localhost:5280";
}
