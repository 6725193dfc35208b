/*
 * Extension giving string Contains with a comparison type; a null receiver returns false instead
 * of throwing.
 */
using System;
using System.Runtime.CompilerServices;

namespace System
{
    public static class StringNet48Compat
    {
        public static bool Contains(this string str, string value, StringComparison comparisonType)
            => str != null && str.IndexOf(value, comparisonType) >= 0;
    }
}
