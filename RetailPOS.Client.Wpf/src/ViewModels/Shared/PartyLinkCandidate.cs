namespace RetailPOS.Client.Wpf.ViewModels.Shared;

/// <summary>An existing card on the other side (supplier for a customer, or customer for a supplier) that can be linked.</summary>
public sealed record PartyLinkCandidate(int Id, string Code, string Name)
{
    public override string ToString() => string.IsNullOrEmpty(Code) ? Name : Code + " - " + Name;
}
