namespace RetailPOS.Application.DTOs;

/// <summary>Monthly stock return, one product line.</summary>
public record MonthlyReturnDto(string ProductName, decimal Opening, decimal Received,
    decimal Sold, decimal OwnUse, decimal GainLoss, decimal Other, decimal Closing,
    decimal SalesValue, decimal SalesTax);
