namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// The area of the business a remote data change belongs to.
/// </summary>
public enum RemoteGroup { Purchases, Customers, Money, Accounting, Products, Stock, Sales }
