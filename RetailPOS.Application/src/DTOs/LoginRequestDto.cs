/*
 * Immutable login input: username, password and a terminal id.
 */
namespace RetailPOS.Application.DTOs;

public record LoginRequestDto(
    string Username,
    string Password,
    int TerminalId);
