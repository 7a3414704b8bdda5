namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of a Supplier entity (Id + Name).
/// </summary>
public record SupplierRef(int Id, string Name);
