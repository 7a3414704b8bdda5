using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Wpf.ViewModels.Settings;

/// <summary>One group of records that the technician can tick for removal.</summary>
/// <remarks>
/// Every change of the tick is reported back to the screen, which works out which other
/// groups have to go with it.
/// </remarks>
public partial class DataResetChoiceViewModel : ObservableObject
{
    /// <summary>
    /// Called on every tick change, including ticks set from code. The callback decides whether
    /// that change starts any work.
    /// </summary>
    private readonly Action _changed;

    public DataResetChoiceViewModel(DataResetGroupDto group, Action changed)
    {
        Key = group.Key;
        Title = group.Title;
        Description = group.Description;
        RowCount = group.RowCount;
        IsMasterData = group.IsMasterData;
        Area = group.Area;
        _changed = changed;
    }

    /// <summary>What the box is grouped under -- Sales, Purchases, ...</summary>
    public string Area { get; }
    public string Key { get; }
    public string Title { get; }
    public string Description { get; }
    public int RowCount { get; }

    /// <summary>Whether the group holds master data rather than transactions.</summary>
    public bool IsMasterData { get; }

    /// <summary>
    /// Set by the technician or by the screen's bulk choices. Only this property reports changes
    /// back.
    /// </summary>
    [ObservableProperty]
    private bool isChecked;

    /// <summary>
    /// Not ticked, but removed anyway because a ticked group depends on it.
    /// </summary>
    [ObservableProperty]
    private bool isRequired;

    /// <summary>
    /// IsRequired has no such hook, so when the screen marks boxes as required it does not start
    /// another round of work.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => _changed();
}
