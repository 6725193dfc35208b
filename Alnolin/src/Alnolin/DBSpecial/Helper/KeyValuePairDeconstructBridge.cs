using System.Collections.Generic;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Helper, um die Rückgaben der Keyvaluepair zu erweitern (.NET Framework 4.8).
    /// </summary>
    public static class KeyValuePairDeconstructBridge
    {
        /// <summary>
        /// Lets a KeyValuePair be split into key and value with tuple syntax, for example var (k,
        /// v) = pair; the framework 4.8 type has no Deconstruct of its own.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
