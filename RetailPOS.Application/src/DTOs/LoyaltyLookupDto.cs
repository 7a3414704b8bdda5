namespace RetailPOS.Application.DTOs;

// Loyalty card lookup result.
public record LoyaltyLookupDto(
    int CustomerId,
    string Name,
    string Phone,
    int Points,        // current points balance
    decimal PointsValue);
