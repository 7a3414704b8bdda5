/*
 * Holds one editable numbering format copied from a NumberingFormatDto; the constructor assigns
 * the backing fields directly, so construction raises no change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

public partial class NumberingFormatRowViewModel : ObservableObject
{
    public string EntityType { get; }
    [ObservableProperty] private bool isEnabled;
    [ObservableProperty] private string prefix;
    [ObservableProperty] private string suffix;
    [ObservableProperty] private int paddingWidth;
    [ObservableProperty] private string resetPeriod;
    [ObservableProperty] private string preview;

    public NumberingFormatRowViewModel(NumberingFormatDto dto)
    {
        EntityType = dto.EntityType;
        isEnabled = dto.IsEnabled;
        prefix = dto.Prefix;
        suffix = dto.Suffix;
        paddingWidth = dto.PaddingWidth;
        resetPeriod = dto.ResetPeriod;
        preview = dto.PreviewNext;
    }

    /// <summary>
    /// EntityType and Preview are not sent back, and Preview keeps the loaded PreviewNext text even
    /// after the other fields change.
    /// </summary>
    public UpdateNumberingFormatDto ToUpdateDto()
        => new(IsEnabled, Prefix, Suffix, PaddingWidth, ResetPeriod);
}
