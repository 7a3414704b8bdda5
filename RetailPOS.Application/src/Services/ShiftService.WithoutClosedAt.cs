/*
 * Declares request records for opening a shift with opening cash and for closing it with counted
 * cash.
 */
using RetailPOS.Domain.Common.Exceptions;
using RetailPOS.Domain.Entities;

namespace RetailPOS.Application.Services;

public record OpenShiftRequest(int TerminalId, int UserId, decimal OpeningCash);
public record CloseShiftRequest(int ShiftSessionId, decimal ClosingCashCounted);
