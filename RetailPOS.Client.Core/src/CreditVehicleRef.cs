namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Lightweight representation of a CreditVehicle entity.
/// Includes identity, vehicle code, plate number, and the customer name for display.
/// </summary>
public record CreditVehicleRef(int Id, int VehicleCode, string PlateNumber, string CustomerName);
