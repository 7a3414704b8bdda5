/*
 * Defines two value-equal records holding tank and nozzle identifiers with display names.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient
{
    /// <summary>
    /// ProductId falls back to 0 when callers omit it.
    /// </summary>
    public record TankRef(int Id, string Code, string Name, string ProductName, int ProductId = 0);
    public record NozzleRef(int Id, string NozzleNumber, string PumpName, int TankId, string TankName);
}
