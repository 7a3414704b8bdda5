namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>The kind of change made to remote data.</summary>
public enum RemoteAction { Add, Edit, Delete }
