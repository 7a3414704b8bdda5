namespace RetailPOS.Infrastructure.RemoteData;

/// <summary>Результат проверки локального кэша отображаемых данных.</summary>
public sealed record VerifyResult(int Checked, int Refetched, int ExtraCleared);
