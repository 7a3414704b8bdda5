using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RetailPOS.Client.Wpf.Services.RemoteData;

/// <summary>
/// A body the <b>caller</b> can keep using while the command is still only in a queue, for a
/// command whose result nobody has.
/// </summary>
public static class RemotePlaceholder
{
    /// <summary>
    /// Stands in for every string result and every document number.
    /// </summary>
    public const string PendingNo = "PENDING";

    /// <summary>
    /// <paramref name="tempId"/> stands in wherever an integer is expected - the result itself
    /// or the body's <c>Id</c>.
    /// </summary>
    public static object? Make(Type t, int tempId, object?[]? args)
    {
        // Nullable types are treated as their underlying type.
        var u = Nullable.GetUnderlyingType(t) ?? t;

        if (u == typeof(int)) return tempId;
        if (u == typeof(long)) return (long)tempId;
        if (u == typeof(short)) return (short)tempId;
        // A bool result reads as success.
        if (u == typeof(bool)) return true;
        if (u == typeof(string)) return PendingNo;

        // Plain value types get their default.
        if (u == typeof(decimal) || u == typeof(double) || u == typeof(float) ||
            u.IsEnum || u == typeof(DateTime) || u == typeof(Guid))
            return Activator.CreateInstance(u);

        if (u.IsArray) return Array.CreateInstance(u.GetElementType()!, 0);

        // An interface or abstract type cannot be built; a generic enumerable becomes an
        // empty list of its item type.
        if (u.IsInterface || u.IsAbstract)
        {
            // The first generic argument is the item type, so IReadOnlyList<T> becomes an empty
            // List<T>. Any other abstract type gives null.
            if (u.IsGenericType && typeof(IEnumerable).IsAssignableFrom(u))
            {
                var item = u.GetGenericArguments()[0];
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
            }
            return null;
        }

        // A collection with no parameterless constructor falls through and is built as a plain
        // body.
        if (typeof(IEnumerable).IsAssignableFrom(u) &&
            u.GetConstructor(Type.EmptyTypes) is not null)
        {
            return Activator.CreateInstance(u);
        }

        // Without a parameterless constructor the body is left uninitialised.
        var hasCtor = u.GetConstructor(Type.EmptyTypes) is not null;
        object placeholder;
        try
        {
            // GetUninitializedObject runs no constructor or field initialiser, so every field
            // starts zero or null. Only bodies built this way get the string and list fills below.
            // A type that cannot be built gives null.
            placeholder = hasCtor ? Activator.CreateInstance(u)! : RuntimeHelpers.GetUninitializedObject(u);
        }
        catch
        {
            return null;
        }

        foreach (var p in u.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p.SetMethod is null || p.GetIndexParameters().Length != 0) continue;

            try
            {
                object? value = null;
                var set = false;

                // Id and document numbers are set before any copy, so the placeholder never takes
                // them from the arguments.
                if (p.Name == "Id" && (p.PropertyType == typeof(int) || p.PropertyType == typeof(int?)))
                {
                    value = tempId;
                    set = true;
                }
                else if (p.PropertyType == typeof(string) &&
                         (p.Name.EndsWith("No", StringComparison.Ordinal) || p.Name.EndsWith("Number", StringComparison.Ordinal)))
                {
                    value = PendingNo;
                    set = true;
                }
                // A value the call's own arguments carry comes before any default.
                else if (CopyFrom(args, p) is { } copied)
                {
                    value = copied.Value;
                    set = true;
                }
                // An uninitialised body would otherwise leave its strings null.
                else if (!hasCtor && p.PropertyType == typeof(string))
                {
                    value = "";
                    set = true;
                }
                // And its collections null.
                else if (!hasCtor && p.PropertyType.IsGenericType)
                {
                    var gen = p.PropertyType.GetGenericTypeDefinition();
                    // List<T> can be assigned to each of these four shapes.
                    if (gen == typeof(List<>) || gen == typeof(IReadOnlyList<>) || gen == typeof(IList<>) || gen == typeof(IEnumerable<>))
                    {
                        value = Activator.CreateInstance(typeof(List<>).MakeGenericType(p.PropertyType.GetGenericArguments()[0]));
                        set = true;
                    }
                }

                if (set) p.SetValue(placeholder, value);
            }
            catch
            {
                // A property that cannot be set is left as it is.
            }
        }

        return placeholder;
    }

    /// <summary>
    /// Takes the value of the like-named property of the first non-scalar argument whose
    /// property can be assigned to the target.
    /// </summary>
    private static (object? Value, bool Found)? CopyFrom(object?[]? args, PropertyInfo target)
    {
        foreach (var arg in args ?? [])
        {
            if (arg is null or CancellationToken) continue;
            var t = arg.GetType();
            if (t.IsPrimitive || arg is string || arg is decimal) continue;

            // Assignability is checked on the declared types, so a List<T> source can fill an
            // IEnumerable<T> target but not the reverse.
            var src = t.GetProperty(target.Name);
            if (src is not null &&
                target.PropertyType.IsAssignableFrom(src.PropertyType) &&
                src.GetIndexParameters().Length == 0)
                return (src.GetValue(arg), true);
        }

        return null;
    }
}
