using System;
namespace RetailPOS.Application.DTOs
{
    /// <summary>Safe ZATCA settings view. Private key bytes / passwords are NOT exposed.</summary>
    public record ZatcaSettingsDto(
        bool IsEnabled,
        string Environment,
        string Vat,
        string Crn,
        string CompanyName,
        string SellerNameEn,
        string SellerNameAr,
        string CommonName,
        string OrganizationName,
        string BranchName,
        string BranchIndustry,
        string Street,
        string BuildingNumber,
        string CitySubdivisionName,
        string CityName,
        string PostalZone,
        string PlotIdentification,
        string DeviceSerialNumber,
        string InvoiceTypeMask,
        bool PricesIncludeVat = false,
        string SubmissionMode = "Automatic"
    );
}
