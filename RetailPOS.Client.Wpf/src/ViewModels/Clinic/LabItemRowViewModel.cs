using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Clinic;

/// <summary>
/// One line of a Lab Result Entry grid — wraps an editable result.
/// </summary>
public partial class LabItemRowViewModel : ObservableObject
{
    public LabItemRowViewModel(LabOrderItemDto dto)
    {
        Dto = dto;
        // Shows at most four decimals without trailing zeros: 5.2000 shows "5.2", 1.23456 shows
        // "1.2346", and ToInput sends that rounded value back unless edited.
        resultValueText = dto.ResultValue?.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)
                          ?? string.Empty;
        resultText = dto.ResultText ?? string.Empty;
        remarks = dto.Remarks ?? string.Empty;
    }

    public LabOrderItemDto Dto { get; }

    // ---- Header (read-only) ----
    public int ItemId => Dto.Id;
    public string TestName => Dto.TestName;
    public string Department => Dto.Department;
    public string? Unit => Dto.Unit;
    public string? RangeText => Dto.RangeText;
    /// <summary>
    /// Exact, case-sensitive match; any other ResultType is treated as text.
    /// </summary>
    public bool IsNumeric => Dto.ResultType == "Numeric";
    public bool IsText => !IsNumeric;

    /// <summary>Result flag: Normal, Low, High, CriticalLow, CriticalHigh, Abnormal, None.</summary>
    public string Flag => Dto.Flag;
    /// <summary>Short mark for the flag column (L / H / LL / HH / A), blank otherwise.</summary>
    public string FlagMark => Dto.Flag switch
    {
        "Low" => "L",
        "High" => "H",
        "CriticalLow" => "LL",
        "CriticalHigh" => "HH",
        "Abnormal" => "A",
        _ => ""
    };
    /// <summary>
    /// Any flag other than None or Normal, including unknown ones, counts as abnormal.
    /// </summary>
    public bool IsAbnormal => Dto.Flag is not ("None" or "Normal");

    // ---- Editable result fields ----
    [ObservableProperty] private string resultValueText;
    [ObservableProperty] private string resultText;
    [ObservableProperty] private string remarks;

    /// <summary>Converts the row's editable fields into the DTO the service expects.</summary>
    public LabResultInputDto ToInput()
    {
        decimal? numeric = null;
        // A blank numeric entry yields a null value rather than an error.
        if (IsNumeric && !string.IsNullOrWhiteSpace(ResultValueText))
        {
            // Current culture is tried first and invariant only when that fails, so "1.5" is still
            // accepted where the decimal separator is a comma.
            if (decimal.TryParse(ResultValueText.Trim(),
                    System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture, out var n) ||
                decimal.TryParse(ResultValueText.Trim(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out n))
            {
                numeric = n;
            }
            else
            {
                throw new System.InvalidOperationException(
                    $"The result of {TestName} (\"{ResultValueText}\") is not a number.");
            }
        }

        // Numeric tests always send null text, so stale text is dropped.
        return new LabResultInputDto(
            ItemId,
            numeric,
            IsText ? ResultText : null,
            Remarks);
    }
}
