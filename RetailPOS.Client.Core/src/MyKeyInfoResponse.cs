/*
 * Carries a role plus an optional user id and user name as a positional record with value
 * equality.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Core.ApiClient;

public record MyKeyInfoResponse(string Role, int? UserId, string? UserName);
