namespace RetailPOS.Application.DTOs;

/// <summary>Whether a user has a PIN set.</summary>
public record UserPinStatusDto(int UserId, string FullName, bool HasPin);
