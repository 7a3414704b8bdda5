namespace RetailPOS.Domain.Common;

/// <summary>
/// Date fields are DatePickers with no time part, so a picked date arrives at
/// midnight. Saving that as-is backdates the document to 00:00 and throws away its
/// position inside the day: two deliveries posted the same day both show 00:00.
///
/// Rule: an entry happens now, so when the picked date is today at midnight, take
/// the current time. The picked date is kept - backdating an entry to a past date
/// still saves that date at midnight.
/// </summary>
public static class EntryTime
{
    /// <summary>
    /// An edit whose date was left alone keeps the document's original timestamp;
    /// only an edit whose date was changed is stamped again.
    /// </summary>
    public static DateTime StampEdit(DateTime picked, DateTime original, DateTime now) =>
        picked.TimeOfDay == TimeSpan.Zero && picked.Date == original.Date
            ? original
            : Stamp(picked, now);

    /// <summary>The timestamp to save for aZero-time DatePicker value.</summary>
    public static DateTime Stamp(DateTime picked, DateTime now) =>
        picked.TimeOfDay == TimeSpan.Zero && picked.Date == now.Date ? now : picked;
}
