namespace RetailPOS.Application.DTOs;

public record OwnUseDto(
	int Id,
	int ShiftSessionId,
	int ProductId,
	string ProductName,
	decimal Liters,
	decimal UnitCost,
	decimal Amount,
	string IssuedTo,
	string? Notes,
	DateTime IssuedAt,
	string VoucherNo,
	bool AppliedToSettlement);

public record UpdateCounterSaleDto(
	int Id,
	decimal Liters,
	string PaymentMode,
	int UserId,
	int? MoneyAccountId = null);

/// <summary>
/// CustomerName and the point fields have defaults, so a sale with no loyalty customer is built
/// from the first nine values, leaving null and zeros.
/// </summary>
public record CounterSaleResultDto(
	int Id,
	int SalesInvoiceId,
	string InvoiceNo,
	string ProductName,
	decimal Liters,
	decimal UnitPrice,
	decimal Amount,
	string PaymentMode,
	DateTime SoldAt,
	string? CustomerName = null,
	int PointsEarned = 0,          // loyalty points earned on this sale
	int PointsRedeemed = 0,        // loyalty points redeemed on this sale
	int PointsBalance = 0);        // customer's loyalty points after this sale
