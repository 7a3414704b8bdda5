namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of a Route entity (Id + Name).
/// </summary>
public record RouteRef(int Id, string Name);
