/*
 * Enumerates the three app language choices: English, Urdu and Arabic, in that order.
 */
namespace RetailPOS.Client.Wpf.Services;

public enum AppLanguage
{
    English,
    Urdu,
    Arabic
}
