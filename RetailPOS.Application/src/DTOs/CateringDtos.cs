namespace RetailPOS.Application.DTOs;

using System;
using System.Collections.Generic;

/// <summary>
/// Row in the events list — compact summary only.
/// </summary>
public record CateringEventListItemDto(
    int Id,
    string EventNo,
    string Title,
    string EventType,
    DateTime EventDate,
    string? Slot,
    DateTime StartTime,
    DateTime EndTime,
    int CustomerId,
    string CustomerName,
    string? CustomerPhone,
    string? VenueName,
    int Guests,
    string Status,
    decimal Total,
    decimal Paid,
    decimal Due);

/// <summary>
/// Result of the day-count / capacity check, with any warnings it produced.
/// </summary>
public record CateringDayCheckDto(
    int EventsThatDay,
    int GuestsThatDay,
    int MaxEventsPerDay,
    int MaxGuestsPerDay,
    IReadOnlyList<string> Warnings);

/// <summary>
/// One day of the booking calendar, flagged for clashes and over-capacity.
/// </summary>
public record CateringCalendarDayDto(
    DateTime Date,
    IReadOnlyList<CateringEventListItemDto> Events,
    int Guests,
    bool HasClash,
    bool OverCapacity);
