using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using NORDEREN.Sys;

namespace NORDEREN.Reflection {
    /// <summary>
    /// Hilfsfunktionen, um Felder und Properties von Objekten auszulesen und zu setzen
    /// </summary>
    public static class Reflection {
        /// <summary>
        /// Liest den Wert eines Feldes oder einer Property aus
        /// </summary>
        /// <param name="mi">FieldInfo oder PropertyInfo</param>
        /// <param name="target">Das Objekt, aus dem gelesen wird</param>
        /// <returns>Der gelesene Wert</returns>
        public static object GetValue(this MemberInfo mi, object target) {
            // Only FieldInfo and PropertyInfo are supported; a property is read with no index
            // arguments.
            if (mi is FieldInfo) return (mi as FieldInfo).GetValue(target); else return (mi as PropertyInfo).GetValue(target, null);
        }

        /// <summary>
        /// Liefert alle öffentlichen Felder und Properties eines Typs
        /// </summary>
        /// <param name="t">Der zu untersuchende Typ</param>
        /// <returns>Erst die Felder, dann die Properties</returns>
        public static MemberInfo[] GetDataMembers(Type t) {
            // Fields come first, then properties; e.g. 2 fields and 3 properties give fields at
            // 0–1 and properties at 2–4.
            FieldInfo[] fields = t.GetFields();
            PropertyInfo[] properties = t.GetProperties();
            MemberInfo[] members = new MemberInfo[fields.Length + properties.Length];
            Array.Copy(fields, members, fields.Length);
            Array.Copy(properties, 0, members, fields.Length, properties.Length);
            return members;
        }

        /// <summary>
        /// Setzt den Wert eines Feldes oder einer Property. DBNull wird ignoriert.
        /// </summary>
        /// <param name="target">Das zu ändernde Objekt</param>
        /// <param name="mi">FieldInfo oder PropertyInfo</param>
        /// <param name="value">Der zu setzende Wert</param>
        public static void SetDataMember(object target, MemberInfo mi, object value) {
            // DBNull, as read from a database row, leaves the member unchanged instead of being
            // converted.
            if (DBNull.Value.Equals(value)) return;
            if (!(mi is FieldInfo) && !(mi is PropertyInfo)) throw new BJException("Nur FieldInfo und PropertyInfo können verarbeitet werden!");
            try {
                if (mi is FieldInfo) {
                    FieldInfo field = mi as FieldInfo;
                    // Fields and properties get the value converted to their type; a property
                    // takes a value that already fits (null, an object, a list) as it is.
                    field.SetValue(target, Convert.ChangeType(value, field.FieldType));
                } else if (mi is PropertyInfo) {
                    PropertyInfo property = mi as PropertyInfo;
                    property.SetValue(target, value == null || property.PropertyType.IsInstanceOfType(value) ? value
                        : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType), null);
                }
            } catch (Exception e) {
                // Every failure, including a conversion error, is rewrapped with the member name
                // so the caller sees which member failed.
                throw new BJException("Fehler beim Verarbeiten von " + mi.Name, e);
            }
        }

        /// <summary>
        /// Liest alle öffentlichen Felder und Properties eines Objekts aus
        /// </summary>
        /// <param name="target">Das auszulesende Objekt</param>
        /// <returns>Name und Wert jedes Members; null, wenn target null ist</returns>
        public static Dictionary<string, object> getData(object target) {
            if (target == null) return null;
            MemberInfo[] members = GetDataMembers(target.GetType());
            Dictionary<string, object> result = new Dictionary<string, object>();
            // Every public member is read, so one throwing getter aborts the whole call.
            foreach (MemberInfo member in members) result.Add(member.Name, GetValue(member, target));
            return result;
        }

        /// <summary>
        /// Liest alle Properties eines Objekts rekursiv aus (auch aus Auflistungen und Unterobjekten)
        /// </summary>
        /// <param name="target">Das auszulesende Objekt</param>
        /// <returns>Name und Wert jeder einfachen Property; null, wenn target null ist</returns>
        public static Dictionary<string, object> GetDataRecursive(object target) {
            if (target == null) return null;
            Dictionary<string, object> result = new Dictionary<string, object>();
            collectData(target, result, new HashSet<object>());
            return result;
        }

        /// <summary>
        /// Flattens all nested values into one dictionary keyed by the simple member name, so a
        /// later member with the same name overwrites an earlier one. The visited set stops
        /// reference cycles.
        /// </summary>
        internal static void collectData(object target, Dictionary<string, object> result, HashSet<object> visited) {
            if (target == null || visited.Contains(target)) return;
            visited.Add(target);
            IEnumerable list = target as IEnumerable;
            if (list != null && !(target is string)) {
                // A collection adds no key of its own; only the values of its items are collected.
                foreach (object item in list) collectData(item, result, visited);
            } else if (target.GetType().IsEnum || target.GetType().IsPrimitive || target is string || target is decimal) {
                // An enum, primitive, string or decimal reached directly, e.g. as a list item, is keyed by
                // its type name, so several such items keep only the last.
                result[target.GetType().Name] = target.GetType().IsEnum ? target.ToString() : target;
            } else {
                // Instance properties only: a static one such as DateTime.Now would lead on forever.
                foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    object value = property.GetValue(target);
                    // Null, primitive, string, enum, decimal and DateTime values are stored as
                    // leaves. Everything else is descended into.
                    if (value == null || value.GetType().IsPrimitive || value is string || value.GetType().IsEnum || value is decimal || value is DateTime) result[property.Name] = value; else collectData(value, result, visited);
                }
            }
        }
    }
}
