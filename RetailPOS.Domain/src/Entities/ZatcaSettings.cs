/*
 * Holds the seller, address, device and environment details that ZATCA e-invoicing needs, with an
 * enabled flag. New rows default to the sandbox environment, a branch named Main Branch and the
 * invoice type mask "1100".
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>The seller, branch and device details sent to ZATCA (Saudi e-invoicing).</summary>
public class ZatcaSettings : BaseEntity
{
    public bool IsEnabled { get; set; }
    public string Environment { get; set; } = "sandbox";
    public string Vat { get; set; } = string.Empty;
    public string Crn { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    /// <summary>
    /// The seller's name in English; SellerNameAr holds the Arabic form of the same name.
    /// </summary>
    public string SellerNameEn { get; set; } = string.Empty;
    public string SellerNameAr { get; set; } = string.Empty;
    public string OrganizationName { get; set; } = string.Empty;
    public string CommonName { get; set; } = string.Empty;
    public string BranchName { get; set; } = "Main Branch";
    public string BranchIndustry { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string BuildingNumber { get; set; } = string.Empty;
    public string CitySubdivisionName { get; set; } = string.Empty;
    public string CityName { get; set; } = string.Empty;
    public string PostalZone { get; set; } = string.Empty;
    public string PlotIdentification { get; set; } = string.Empty;
    public string DeviceSerialNumber { get; set; } = string.Empty;
    public string InvoiceTypeMask { get; set; } = "1100";
    /// <summary>
    /// Whether the prices held already include VAT, rather than having it added on top.
    /// </summary>
    public bool PricesIncludeVat { get; set; }
    public DateTime? EncodingGoLiveDate { get; set; }
}
