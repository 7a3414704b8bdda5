namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of a Customer entity (Id + Name).
/// </summary>
public record CustomerRef(int Id, string Name);
