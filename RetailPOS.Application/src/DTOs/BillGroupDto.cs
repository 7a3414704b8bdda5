/*
 * Positional record pairing a group's id and name with its member count.
 */
namespace RetailPOS.Application.DTOs;

public record BillGroupDto(int Id, string Name, int Members);
