/*
 * Positional record holding a customer's code, name, optional parent and group, sub-account count
 * and active flag.
 */
namespace RetailPOS.Application.DTOs;

public record BillCustomerDto(
    int Id, string Code, string Name,
    int? ParentCustomerId, string? ParentName,
    int? GroupId, string? GroupName,
    int SubAccounts, bool IsActive);
