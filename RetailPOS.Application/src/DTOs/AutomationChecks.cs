namespace RetailPOS.Application.DTOs;

/// <summary>
/// The keys of the checks that automation can be allowed to bypass.
/// </summary>
public static class AutomationChecks
{
    public const string HighReadings = "Automation.Check.HighReadings";
    public const string FuelCreditLimit = "Automation.Check.FuelCreditLimit";
    public const string FuelMinPrice = "Automation.Check.FuelMinPrice";
    public const string RetailStock = "Automation.Check.RetailStock";
    public const string FuelStock = "Automation.Check.FuelStock";
    public const string SettleHasSales = "Automation.Check.SettleHasSales";
    public const string CardWithinWalkIn = "Automation.Check.CardWithinWalkIn";
    public const string CreditWithinMeters = "Automation.Check.CreditWithinMeters";
    public const string AllNozzleReadings = "Automation.Check.AllNozzleReadings";

    /// <summary>
    /// Reads the flag as the app stores it. Anything that does not parse as
    /// <c>true</c> is off.
    /// </summary>
    public static bool IsOn(string? stored)
        => bool.TryParse(stored, out bool on) && on;
}
