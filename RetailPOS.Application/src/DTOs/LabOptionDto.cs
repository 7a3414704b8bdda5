/*
 * Immutable record pairing an integer Id with a display Name.
 */
namespace RetailPOS.Application.DTOs;

public record LabOptionDto(int Id, string Name);
