namespace RetailPOS.Client.Wpf.ViewModels.Dashboard;

/// <summary>Trend is "up", "down" or empty for a card that shows no comparison.</summary>
public record KpiCard(string Title, string Value, string Glyph, string Accent, string Sub, string Trend = "");
public record WeekBar(string Label, string ValueText, double Height, bool IsToday);
public record TopSeller(string Name, decimal Quantity, decimal Revenue);
public record AlertLine(string Text, string Glyph, string Accent, string? TargetKey)
{
    /// <summary>
    /// An alert with no target key is shown but cannot be opened.
    /// </summary>
    public bool CanOpen => TargetKey is not null;
}
