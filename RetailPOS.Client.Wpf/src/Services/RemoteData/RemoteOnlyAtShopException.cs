/*
 * Declares a sealed exception type, caught wherever InvalidOperationException is, carrying only a
 * message.
 */
namespace RetailPOS.Client.Wpf.Services.RemoteData;

public sealed class RemoteOnlyAtShopException : InvalidOperationException
{
    public RemoteOnlyAtShopException(string message) : base(message) { }
}
