/*
 * Converts enum values to display texts and back. Label gives a member's LabelAttribute text or
 * its name, and the Read overloads turn a label, member name or number into the matching member,
 * or into the type's Unbekannt member when nothing matches.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Alnolin.DBSpecial.Vertraege;

public static class EnumLabelExtensions
{
    public static string Label(this Enum value)
    {
        var type = value.GetType();
        var name = Enum.GetName(type, value);
        // Undefined values, such as a bare number, have no field that could carry a label, so
        // ToString is returned instead.
        if (name is null) return value.ToString();

        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Static);
        return field?.GetCustomAttribute<LabelAttribute>()?.Text ?? name;
    }
    
    public static Berufsstatus Read(this Berufsstatus status, object o)
    {
        return ReadValue(o, Berufsstatus.Unbekannt);
    }

    public static Familienstaende Read(this Familienstaende status, object o)
    {
        return ReadValue(o, Familienstaende.Unbekannt);
    }

    public static Schulabschluesse Read(this Schulabschluesse status, object o)
    {
        return ReadValue(o, Schulabschluesse.Unbekannt);
    }

    private static T ReadValue<T>(object value, T unknown) where T : struct, Enum
    {
        // Text is compared with labels and member names, ignoring case, and the first hit in
        // Enum.GetValues order wins; null and any other type, double included, give unknown.
        return value switch
        {
            string text =>
                Enum.GetValues(typeof(T)).Cast<T>()
                    .Where(item => Label(item).Equals(text, StringComparison.OrdinalIgnoreCase) || item.ToString().Equals(text, StringComparison.OrdinalIgnoreCase))
                    .DefaultIfEmpty(unknown)
                    .First(),

            byte or sbyte or short or ushort or int or uint or long or ulong or decimal =>
                SafeNumber(),

            _ => unknown,
        };

        T SafeNumber()
        {
            try
            {
                var underlying = Enum.GetUnderlyingType(typeof(T));
                var asUnderlying = Convert.ChangeType(value!, underlying);
                var parsed = (T)Enum.ToObject(typeof(T), asUnderlying);
                // Numbers too large for the underlying type overflow in ChangeType and are caught;
                // in-range numbers without a member fail IsDefined.
                return Enum.IsDefined(typeof(T), parsed) ? parsed : unknown;
            }
            catch (OverflowException)
            {
                return unknown;
            }
        }
    }
}
