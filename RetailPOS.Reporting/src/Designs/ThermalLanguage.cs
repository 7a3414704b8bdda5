/*
 * Declares the languages a thermal design can choose from.
 */
namespace RetailPOS.Reporting.Designs;

/// <summary>
/// English is 0, so an unset field defaults to English.
/// </summary>
public enum ThermalLanguage { English, Arabic, Urdu }
