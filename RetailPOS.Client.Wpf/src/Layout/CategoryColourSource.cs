namespace RetailPOS.Client.Wpf.Layout;

/// <summary>Carries the simple screen's options.</summary>
public sealed record CategoryColourSource(SimpleScreenOptions Options);
