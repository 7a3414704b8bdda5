namespace RetailPOS.Client.Wpf.ViewModels.FuelStation
{
    // The shift kinds a Day Sheet can be settled as.
    public sealed record ShiftKindChoice(string Key, string Title);
}
