using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// One row in the test editor's reference-range table — the four bounds (normal low/high and critical
/// low/high), the range's normal label, tied to a gender and an age range. Text
/// fields throughout so an empty bound means "open-ended" rather than choking the numeric parser.
/// </summary>
public partial class LabRangeRowViewModel : ObservableObject
{
    /// <summary>Parse an optional decimal box: blank → null, anything else must parse (locale-aware).</summary>
    private static decimal? Num(string? s, string what)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Invariant culture is tried only when current-culture parsing fails.
        if (decimal.TryParse(s.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var v)
            || decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out v))
            return v;
        // ToDto lets this propagate, so its caller must handle it. The message names the field.
        throw new InvalidOperationException($"\"{s}\" is not a number ({what}).");
    }

    /// <summary>
    /// A blank age-from becomes 0. Every other blank bound stays null, meaning open-ended.
    /// </summary>
    public LabRangeDto ToDto() => new(Gender, Num(AgeFrom, "age from") ?? 0, Num(AgeTo, "age to"),
        Num(Low, "low"), Num(High, "high"), Num(CriticalLow, "critical low"), Num(CriticalHigh, "critical high"),
        string.IsNullOrWhiteSpace(NormalText) ? null! : NormalText.Trim(), null!);

    public static LabRangeRowViewModel From(LabRangeDto r)
    {
        // Keeps up to four decimals without trailing zeros, e.g. 5.2500 gives "5.25". Current
        // culture matches Num's first parse attempt.
        string S(decimal? d) => d?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;
        return new LabRangeRowViewModel
        {
            Gender = r.Gender,
            AgeFrom = S(r.AgeFromYears),
            AgeTo = S(r.AgeToYears),
            Low = S(r.LowNormal),
            High = S(r.HighNormal),
            CriticalLow = S(r.CriticalLow),
            CriticalHigh = S(r.CriticalHigh),
            NormalText = r.NormalText ?? string.Empty
        };
    }

    [ObservableProperty] private string gender = "Unspecified";
    [ObservableProperty] private string ageFrom = "0";
    [ObservableProperty] private string ageTo = string.Empty;
    [ObservableProperty] private string low = string.Empty;
    [ObservableProperty] private string high = string.Empty;
    [ObservableProperty] private string criticalLow = string.Empty;
    [ObservableProperty] private string criticalHigh = string.Empty;
    [ObservableProperty] private string normalText = string.Empty;
}
