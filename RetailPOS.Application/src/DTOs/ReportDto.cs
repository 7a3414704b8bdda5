using System;
using System.Collections.Generic;

namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record UserListItemDto(int Id, string Username, string FullName, string Email, string RoleName, bool IsActive, DateTime? LastLoginAt);
#endif
#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Only the create record carries Username and Password, so an update never changes them.
/// </summary>
public record CreateUserDto(string Username, string Password, string FullName, string Email, int RoleId, bool IsActive);
#endif
#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
public record UpdateUserDto(string FullName, string Email, int RoleId, bool IsActive);
#endif

public record VatCategoryAmountDto(string Category, decimal TaxableAmount, decimal VatAmount);

/// <summary>
/// Output VAT is tax collected on sales and input VAT is tax paid on purchases, each split by
/// category; NetVatPayable carries the net amount owed across the FromDate to ToDate range.
/// </summary>
public record VatSummaryDto(
    DateTime FromDate, 
    DateTime ToDate,
    IReadOnlyList<VatCategoryAmountDto> OutputVatByCategory,
    decimal TotalOutputTaxableAmount,
    decimal TotalOutputVat,
    IReadOnlyList<VatCategoryAmountDto> InputVatByCategory,
    decimal TotalInputTaxableAmount,
    decimal TotalInputVat,
    decimal NetVatPayable);
