using Microsoft.EntityFrameworkCore;

using RetailPOS.Application.DTOs;
using RetailPOS.Application.Interfaces;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Reports;

// ════════════════════════════════════════════════════════════════════════════
//  ReportContext  —  row records shared by the reports engine
// ══════════════════════════════════════════════════════════════════════════
internal sealed partial class ReportContext
{
    #region — local financial records —
	// These records carry money as well as quantities:
	//  - PurchaseLineFact — one purchase invoice line (decimal Qty)
	//  - ProductInfo      — catalogue row for a product
	//  - CustomerMovement — customer account balance movement
	//  - SupplierMovement — supplier account balance movement

#if LEGACY_DUPLICATE // repeats PurchaseLineFact of ReportContext.LineFacts.cs, which adds Value and Tax
	public sealed partial record PurchaseLineFact(
		int    InvoiceId,  string InvoiceNo,   DateTime Date,
		int    SupplierId, string Supplier,
		int    ProductId,  string ProductCode, string Product, string Category, string Unit,
		decimal Qty,       decimal UnitCost,   decimal DiscountPct, decimal TaxPct);
#endif

	/// <summary>
	/// BrandId is nullable while Brand is a plain string.
	/// </summary>
	public sealed record ProductInfo(
		int Id, string Code, string Barcode, string Name,
		int CategoryId, string Category,
		int? BrandId, string Brand, string Unit,
		decimal Cost, decimal Price, decimal MinPrice,
		decimal ReorderLevel, decimal MaxLevel, decimal TaxRate,
		bool IsService, bool IsActive, bool TracksBatches,
		// Packing / dosage / regulatory (drug families only)
		string Generic, string Manufacturer, DrugSchedule Schedule, bool ColdChain);

	public sealed record CustomerMovement(
		decimal Opening, decimal Sales, decimal PaidAtSale,
		decimal Payments, decimal Returns)
	{
		/// <summary>
		/// The closing balance is what the customer still owes: opening plus sales, less cash taken
		/// at the sale, later payments and returns. For example, 100 + 500 - 200 - 150 - 50 gives
		/// 200; a negative result means the account is in credit.
		/// </summary>
		public decimal Closing => Opening + Sales - PaidAtSale - Payments - Returns;
	}
	public sealed partial record SupplierMovement(
		decimal Opening, decimal Purchases, decimal PaidAtPurchase,
		decimal Payments, decimal Returns)
	{
		/// <summary>
		/// Mirrors the customer formula from the store's side, so a positive closing is what is
		/// still owed to the supplier. For example, 0 + 800 - 300 - 200 - 0 gives 300.
		/// </summary>
		public decimal Closing => Opening + Purchases - PaidAtPurchase - Payments - Returns;
	}

#endregion

}
