namespace RetailPOS.Infrastructure.RemoteData;

/// <summary>نتيجة enrolment — الـToken يُعاد مرّة واحدة فقط فيجب تخزينه فورًا.</summary>
public sealed record HubEnrolResult(string Token, int DeviceId, string Kind, HubShopRef Shop, int Generation);

/// <summary>
/// Shop reference carried by HubEnrolResult. Record equality compares Id and Name together, so two
/// refs to the same Id with a differently spelled Name are unequal; compare Id alone when matching
/// shops.
/// </summary>
public sealed record HubShopRef(string Id, string Name);

/// <summary>
/// رد الـheartbeat بالإطار الموحّد: الساعة + حالة الجهاز/المحل
/// للتشغيل المتوازن + التوليد/التسلسل لتشغيل صدّيق.
/// Generation/Seq ظاهران في الإطار دائمًا؛ العميل يقارن قبل طلب الفهرس.
/// </summary>
public sealed record HubHeartbeatResult(
    string ServerTime,
    string ShopName,
    int Generation,
    long Seq,
    string? Model,
    string? ApprovalMode,
    string? ShopLastSeen,
    string? ShopVersion);

/// <summary>رمز الربط — يحلّ «الرقم العشوائي + تسمية في الهاب» دون طباعة متزايدة.</summary>
public sealed record HubCode(string Code, string ExpiresAt);

/// <summary>صفحة واحدة في فهرس التشغيل الصدّيق.</summary>
public sealed record HubPageRef(string T, int P, long S, bool X, int N);

/// <summary>فهرس التشغيل الصدّيق. Model/Pages فارغان تحت Truth.</summary>
public sealed record HubPageIndex(int Generation, long Seq, string? Model, List<HubPageRef>? Pages);
