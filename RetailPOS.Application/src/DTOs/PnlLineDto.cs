/*
 * Records one named amount under a section as an immutable positional record.
 */
namespace RetailPOS.Application.DTOs;

public record PnlLineDto(string Section, string Name, decimal Amount);
