using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>
/// One row in the migration preview grid. Wraps <see cref="MigrationPreviewRowDto"/>
/// with display-shaped fields so the WPF view doesn't have to do its own
/// status → text translation.
/// </summary>
public class MigrationPreviewRow
{
    public MigrationPreviewRow(MigrationPreviewRowDto dto)
    {
        // Fields read through Dto on each access rather than copied.
        Dto = dto;
    }

    public MigrationPreviewRowDto Dto { get; }

    public int RowNumber => Dto.RowNumber;
    /// <summary>
    /// Any status other than Ready, Warning or Skip shows as "Error", so a new enum member would
    /// display as an error until it gets its own arm.
    /// </summary>
    public string StatusText => Dto.Status switch
    {
        MigrationRowStatus.Ready     => "OK",
        MigrationRowStatus.Warning   => "Warning",
        MigrationRowStatus.Skip      => "Skipped",
        _                             => "Error",
    };
    public string Action      => Dto.Action;
    public string Key         => Dto.Key;
    public string Description => Dto.Description;
    public string Message     => Dto.Message;

    public bool IsError     => Dto.Status == MigrationRowStatus.Error;
    /// <summary>
    /// True for Warning, Skipped and Error alike, so every error row also needs a look.
    /// </summary>
    public bool NeedsLook   => Dto.Status != MigrationRowStatus.Ready;
}
