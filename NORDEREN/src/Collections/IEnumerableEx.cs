namespace NORDEREN.Collections {
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static class IEnumerableEx {
        /// <summary>
        /// Verbindet die Elemente (ToString, null als "") mit <paramref name="Separator"/>, z. B. für eine IN-Liste.
        /// </summary>
        public static string Concatenate<T>(this IEnumerable<T> Liste, string Separator) => string.Join(Separator, Liste);

        /// <summary>
        /// Verbindet, was <paramref name="Element"/> für jedes Element liefert; das bool sagt, ob es das letzte ist.
        /// </summary>
        public static string Concatenate<T>(this IEnumerable<T> Liste, Func<T, bool, string> Element) {
            StringBuilder sb = new StringBuilder();
            using (IEnumerator<T> e = Liste.GetEnumerator()) {
                bool weiter = e.MoveNext();
                while (weiter) {
                    T aktuell = e.Current;
                    weiter = e.MoveNext();
                    sb.Append(Element(aktuell, !weiter));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Paart die erste Hälfte der Liste (Schlüssel) mit der zweiten (Werte) nach Position: a,b,x,y gibt {a=x, b=y}.
        /// </summary>
        public static Dictionary<T, T> ToDictionary2<T>(this IList<T> Liste) {
            if (Liste.Count % 2 != 0)
                throw new ArgumentException("Die Liste muss eine gerade Anzahl Einträge haben.", nameof(Liste));
            var ret = new Dictionary<T, T>();
            int haelfte = Liste.Count / 2;
            for (int i = 0; i < haelfte; i++)
                ret.Add(Liste[i], Liste[i + haelfte]);
            return ret;
        }
    }
}
