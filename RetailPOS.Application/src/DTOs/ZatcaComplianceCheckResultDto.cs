/*
 * Holds one keyed compliance check's title, pass flag and status text.
 */
namespace RetailPOS.Application.DTOs;

public record ZatcaComplianceCheckResultDto(
    string Key,
    string Title,
    bool   Passed,
    string Status);   // "OK" | "FAIL" | "PENDING"
