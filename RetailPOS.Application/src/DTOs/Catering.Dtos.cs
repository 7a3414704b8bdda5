/*
 * Immutable records that carry catering data: a dashboard summary, a printable file with its
 * pages, and charges in both read and save forms.
 */
using System.Collections.Generic;
namespace RetailPOS.Application.DTOs;
public record CateringDashboardDto(IReadOnlyList<CateringEventListItemDto> Today, IReadOnlyList<CateringEventListItemDto> ThisWeek,
    int Inquiries, int Quoted, int Confirmed, int EventsThisMonth, int GuestsThisWeek, decimal AdvanceThisMonth, decimal DueAfterEvents,
    IReadOnlyList<string> NeedsAttention);
public record CateringPrintFileDto(string FileName, byte[] Pdf, IReadOnlyList<byte[]> Pages);
public record CateringChargeDto(int Id, string Kind, string Description, decimal Quantity, decimal Rate, decimal Amount, string Source);
/// <summary>
/// Unlike CateringChargeDto, this save form adds EventId and has no Amount or Source fields.
/// </summary>
public record SaveCateringChargeDto(int Id, int EventId, string Kind, string Description, decimal Quantity, decimal Rate);
