/*
 * Exposes the current enforcement decision as an observable object. The generated Current property
 * also raises change notifications for every derived flag, so bound views refresh together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

public partial class LicenseEnforcementContext : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State), nameof(IsRestricted),
        nameof(AllowsNewTransactions), nameof(Message), nameof(IsWarning), nameof(IsReadOnly), nameof(ShowBanner))]
    private EnforcementDecision current = new(EnforcementState.Normal);

    public EnforcementState State => Current.State;
    public bool IsRestricted => Current.State != EnforcementState.Normal;
    public bool IsWarning => Current.State == EnforcementState.Warning;
    /// <summary>
    /// The banner shows for every restricted state except Warning, so a Warning alone shows no
    /// banner.
    /// </summary>
    public bool ShowBanner => IsRestricted && !IsWarning;
    public bool IsReadOnly => Current.State == EnforcementState.ReadOnly;
    public bool AllowsNewTransactions => Current.AllowsNewTransactions;
    public string? Message => Current.Message;

    public void Update(EnforcementDecision decision) => Current = decision;
}
