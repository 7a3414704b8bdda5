namespace RetailPOS.Application.DTOs;

/// <summary>
/// Reprezintă o linie din lista soldurilor stațiilor: numărul de aprovizionări,
/// litri, valoarea vânzărilor, intervalul de la ultima aprovizionare, sold și status la plafon.
/// </summary>
public record FuelStationBalanceLineDto(
    int CustomerId,
    string StationName,
    int Deliveries,
    decimal Liters,
    decimal SalesValue,
    DateTime? LastDeliveryAt,
    int? DaysSinceLastDelivery,
    decimal Balance,
    decimal CreditLimit,
    bool OverCreditLimit);
