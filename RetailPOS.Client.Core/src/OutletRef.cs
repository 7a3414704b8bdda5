namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of an Outlet entity (Id + Name plus commonly needed fields).
/// </summary>
public record OutletRef(int Id, string Name, string? Address, decimal CreditLimit, decimal CurrentBalance, int? RouteId);
