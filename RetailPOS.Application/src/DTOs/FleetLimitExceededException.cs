/*
 * Handlers catching InvalidOperationException also catch this sealed, message-only exception.
 */
namespace RetailPOS.Application.DTOs;

public sealed class FleetLimitExceededException : InvalidOperationException
{
    public FleetLimitExceededException(string message) : base(message) { }
}
