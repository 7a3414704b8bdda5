namespace RetailPOS.Client.Wpf.ViewModels.Administration;

/// <summary>Lightweight row used to populate the status filter combo.</summary>
public record ZatcaQueueFilter(string Key, string Title);
