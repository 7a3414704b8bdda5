namespace RetailPOS.Application.DTOs;

/// <summary>Tarih + aciklama ile arama (tum gecmis — acik vardiya zorlamasi yok).</summary>
public record CreditSlipSearchDto(
    string? Text = null,
    DateTime? From = null,
    DateTime? To = null,
    int? ShiftSessionId = null,
    bool? Settled = null,
    int Max = 500);
