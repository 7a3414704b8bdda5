/*
 * Immutable value record holding one CCTV check's time, two text fields and user name.
 */
namespace RetailPOS.Application.DTOs;

public record CctvCheckDto(
    DateTime At,
    string   What,
    string   Detail,
    string   User);
