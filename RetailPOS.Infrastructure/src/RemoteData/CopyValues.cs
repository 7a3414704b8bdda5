/*
 * Moves single column values between ADO.NET reads and JSON so that both ends write the same bytes
 * for a page. Write switches on the runtime type of the value the provider returned and emits one
 * JSON token. Read works from the model's declared type, unwrapping Nullable, and parses that
 * token back. Integer kinds travel as JSON numbers, while ulong, decimal, floating point, dates,
 * times and guids travel as invariant-culture strings. The formats in the two methods must change
 * together, or round trips fail and page hashes differ.
 */
namespace RetailPOS.Infrastructure.RemoteData;

using System.Text.Json;

/// <summary>
/// How one value crosses between ADO.NET provider types and JSON, identically
/// at both ends. Enums travel as their number.
/// </summary>
public static class CopyValues
{
    public static void Write(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case string s: w.WriteStringValue(s); break;
            case bool b: w.WriteBooleanValue(b); break;
            case Enum e: w.WriteNumberValue(Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture)); break;
            // Provider reads are not always the CLR's own type: SQLite returns
            // every integer as long, whatever the column was declared.
            // Canonicalise by kind, so both ends write the same bytes.
            case byte or sbyte or short or ushort or int or uint or long:
                w.WriteNumberValue(Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture)); break;
            // A ulong travels as a string because Convert.ToInt64 would overflow above
            // long.MaxValue; Read parses it back with ulong.Parse.
            case ulong u: w.WriteStringValue(u.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
            // Normalize drops trailing zeros first, so 1.50m and 1.5m both write "1.5".
            case decimal d: w.WriteStringValue(Normalize(d).ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
            // "R" prints enough digits for double.Parse in Read to return the same value.
            case double d: w.WriteStringValue(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
            case float f: w.WriteStringValue(f.ToString("R", System.Globalization.CultureInfo.InvariantCulture)); break;
            // Seven fractional digits keep full tick precision, but Kind is not written, so Read's
            // ParseExact returns an Unspecified DateTime.
            case System.DateTime dt: w.WriteStringValue(dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture)); break;
            // zzz writes the offset, for example +02:00, so the offset comes back unchanged.
            case DateTimeOffset dto: w.WriteStringValue(dto.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", System.Globalization.CultureInfo.InvariantCulture)); break;
            case DateOnly d: w.WriteStringValue(d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); break;
            case TimeOnly t: w.WriteStringValue(t.ToString("HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture)); break;
            // The "c" format writes, for example, 1.02:03:04.5000000, and Read parses it with the
            // same format.
            case TimeSpan ts: w.WriteStringValue(ts.ToString("c", System.Globalization.CultureInfo.InvariantCulture)); break;
            case Guid g: w.WriteStringValue(g.ToString("D")); break;
            case byte[] b: w.WriteBase64StringValue(b); break;
            case char c: w.WriteStringValue(c.ToString()); break;
            // Any type without a case stops the whole page rather than writing a value the other
            // end cannot read.
            default: throw new NotSupportedException("The read copy cannot carry values of type " + v.GetType().Name + ".");
        }
    }

    /// <summary>
    /// The token kind is not checked against the type, so the caller must pass the type the column
    /// was written under.
    /// </summary>
    public static object? Read(JsonElement e, Type modelType)
    {
        // A JSON null returns null whatever modelType is, including non-nullable value types.
        if (e.ValueKind == JsonValueKind.Null) return null;
        var t = Nullable.GetUnderlyingType(modelType) ?? modelType;
        // This pairs with Write's enum case, which writes the enum's underlying number as a long.
        if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
        if (t == typeof(string)) return e.GetString();
        if (t == typeof(bool)) return e.GetBoolean();
        // Checked casts throw OverflowException when the number does not fit, for example 300 read
        // as a byte.
        if (t == typeof(int)) return checked((int)e.GetInt64());
        if (t == typeof(long)) return e.GetInt64();
        if (t == typeof(short)) return checked((short)e.GetInt64());
        if (t == typeof(byte)) return checked((byte)e.GetInt64());
        if (t == typeof(sbyte)) return checked((sbyte)e.GetInt64());
        if (t == typeof(ushort)) return checked((ushort)e.GetInt64());
        if (t == typeof(uint)) return checked((uint)e.GetInt64());
        if (t == typeof(ulong)) return ulong.Parse(e.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        // NumberStyles.Float accepts the decimal point, a sign and an exponent.
        if (t == typeof(decimal)) return decimal.Parse(e.GetString()!, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(double)) return double.Parse(e.GetString()!, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(float)) return float.Parse(e.GetString()!, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(System.DateTime)) return System.DateTime.ParseExact(e.GetString()!, "yyyy-MM-dd'T'HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(DateTimeOffset)) return DateTimeOffset.ParseExact(e.GetString()!, "yyyy-MM-dd'T'HH:mm:ss.fffffffzzz", System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(DateOnly)) return System.DateOnly.ParseExact(e.GetString()!, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(TimeOnly)) return System.TimeOnly.ParseExact(e.GetString()!, "HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(TimeSpan)) return TimeSpan.ParseExact(e.GetString()!, "c", System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(Guid)) return Guid.Parse(e.GetString()!);
        if (t == typeof(byte[])) return e.GetBytesFromBase64();
        // Write sends a char as a one-character string, so its first character is the value.
        if (t == typeof(char)) return e.GetString()![0];
        throw new NotSupportedException("The read copy cannot carry values of type " + t.Name + ".");
    }

    /// <summary>
    /// Strip trailing zeros: 1.50 and 1.5 are the same number, and two ends
    /// that print them differently would hash the page differently.
    /// </summary>
    public static decimal Normalize(decimal d) => d / 1.0000000000000000000000000000m;
}
