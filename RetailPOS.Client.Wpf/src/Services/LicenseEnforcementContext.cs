/*
 * Keeps one license enforcement decision and derives the flags and message a view binds to; Update
 * swaps the decision, and the generated Current property raises change notices for each derived
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

public partial class LicenseEnforcementContext : ObservableObject
{
    /// <summary>
    /// Starts Active with no message, so nothing is restricted before the first Update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(State), nameof(IsRestricted), nameof(AllowsNewTransactions), nameof(Message), nameof(IsWarning), nameof(IsReadOnly), nameof(ShowBanner))]
    private EnforcementDecision current = new(EnforcementState.Active, null, 0);

    public EnforcementState State => Current.State;
    /// <summary>
    /// Any state but Active is restricted, Warning included.
    /// </summary>
    public bool IsRestricted => State != EnforcementState.Active;
    public bool IsWarning => State == EnforcementState.Warning;
    /// <summary>
    /// The banner is shown for restricted states other than Warning.
    /// </summary>
    public bool ShowBanner => IsRestricted && !IsWarning;
    public bool IsReadOnly => State == EnforcementState.ReadOnly;
    public bool AllowsNewTransactions => Current.AllowsNewTransactions;
    public string? Message => Current.Message;

    public void Update(EnforcementDecision decision) => Current = decision;
}
