/*
 * Minimal id-and-name pair; each filter option list holds entries of this type.
 */
namespace RetailPOS.Application.DTOs;

public record BillOptionDto(int Id, string Name);
