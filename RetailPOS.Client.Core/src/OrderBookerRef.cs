namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of an OrderBooker entity (Id + FullName + assigned route).
/// </summary>
public record OrderBookerRef(int Id, string FullName, int? AssignedRouteId);
