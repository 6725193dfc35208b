namespace NORDEREN.Sys {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using NORDEREN.Collections;
    using NORDEREN.Net.Tel;

    /// <summary>
    /// String helpers: comparisons ignoring case, character filters, cut and pad, checks,
    /// and the distances the recognition uses (longest common substring, edit distances).
    /// </summary>
    public static class StringEx {
        public enum Validations {
            /// <summary>
            /// Eine deutsche Telefonnummer, auch mit Durchwahl ("030 1234-56").
            /// </summary>
            TelefonDeutschMitDW
        }

        /// <summary>
        /// Prüft <paramref name="Wert"/> gegen die Validierung <paramref name="Art"/>.
        /// </summary>
        public static bool Is(string Wert, Validations Art) {
            switch (Art) {
                case Validations.TelefonDeutschMitDW:
                    // Any form Phone.ToE164 reads counts, as long as it lands in +49.
                    string e164 = Phone.ToE164(Wert, "49");
                    return e164 != null && e164.StartsWith("+49", StringComparison.Ordinal);
                default:
                    throw new ArgumentOutOfRangeException(nameof(Art));
            }
        }

        /// <summary>
        /// Vergleicht zwei Zeichenketten, standardmäßig ohne Groß-/Kleinschreibung. Null ist nur null gleich.
        /// </summary>
        public static bool Equali(this string a, string b, StringComparison c = StringComparison.InvariantCultureIgnoreCase) => string.Equals(a, b, c);

        /// <summary>
        /// Enthält <paramref name="s"/> <paramref name="Teil"/>, ohne Groß-/Kleinschreibung? Ein null-String enthält nichts.
        /// </summary>
        public static bool Containsi(this string s, string Teil) => s != null && s.IndexOf(Teil, StringComparison.InvariantCultureIgnoreCase) >= 0;

        /// <summary>
        /// Behält nur die Zeichen aus <paramref name="Zeichen"/> (keep) oder entfernt genau diese (!keep).
        /// </summary>
        public static string Filter(this string s, char[] Zeichen, bool keep = true) =>
            new string(s.Where(c => Array.IndexOf(Zeichen, c) >= 0 == keep).ToArray());

        /// <summary>
        /// Die ersten <paramref name="n"/> Zeichen, oder den ganzen String, wenn er kürzer ist.
        /// </summary>
        public static string Left(this string s, int n) => s.Length <= n ? s : s.Substring(0, n);

        /// <summary>
        /// Die letzten <paramref name="n"/> Zeichen, oder den ganzen String, wenn er kürzer ist.
        /// </summary>
        public static string Right(this string s, int n) => s.Length <= n ? s : s.Substring(s.Length - n);

        /// <summary>
        /// Füllt bis zur Länge <paramref name="Laenge"/> mit <paramref name="c"/> auf, links oder rechts. Längere Strings bleiben unverändert.
        /// </summary>
        public static string Pad(this string s, int Laenge, char c, bool Links) => Links ? s.PadLeft(Laenge, c) : s.PadRight(Laenge, c);

        /// <summary>
        /// Rückt XML ein (XmlHelper.PrettyPrint); bTidyUp lädt es ohne externe Ressourcen aufzulösen.
        /// Kein wohlgeformtes XML kommt unverändert zurück.
        /// </summary>
        public static string PrettyPrint(this string xml, bool bTidyUp) => XmlHelper.PrettyPrint(xml, bTidyUp);

        /// <summary>
        /// Zerlegt eine durch Kommata getrennte Liste ("1, 2,3") in ihre getrimmten Einträge. null oder "" gibt ein leeres Array.
        /// </summary>
        public static string[] AsArray(this string Liste) => Liste.AsArray<string>();

        /// <summary>
        /// Zerlegt eine durch Kommata getrennte Liste und wandelt jeden Eintrag kulturunabhängig nach <typeparamref name="T"/>.
        /// </summary>
        public static T[] AsArray<T>(this string Liste) {
            if (string.IsNullOrWhiteSpace(Liste)) return new T[0];
            return Liste.Split(',').Select(x => (T)Convert.ChangeType(x.Trim(), typeof(T), CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// Längster gemeinsamer Teilstring (über den Suffixbaum in <see cref="Lcs"/>).
        /// </summary>
        /// <param name="gemeinsam">Erhält den Teilstring, "" wenn es keinen gibt</param>
        /// <returns>Seine Länge</returns>
        public static int lcs(string s1, string s2, ref string gemeinsam) {
            gemeinsam = "";
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;
            // Lcs indexes its children by character codes below 256 and reserves '#' and '$' as
            // markers, so each distinct character gets such a code first: 1..34, then 37 on.
            var code = new Dictionary<char, char>();
            var zeichen = new List<char>();
            foreach (char c in s1 + s2)
                if (!code.ContainsKey(c)) {
                    zeichen.Add(c);
                    code[c] = (char)(zeichen.Count < '#' ? zeichen.Count : zeichen.Count + 2);
                }
            Lcs baum = new Lcs();
            baum.text = (new string(s1.Select(c => code[c]).ToArray()) + "#" + new string(s2.Select(c => code[c]).ToArray()) + "$").ToCharArray();
            baum.size1 = s1.Length + 1;
            baum.buildSuffixTree();
            gemeinsam = new string(baum.getLongestCommonSubstring().Select(c => zeichen[c < '#' ? c - 1 : c - 3]).ToArray());
            return gemeinsam.Length;
        }

        /// <summary>
        /// Levenshtein-Distanz mit Ukkonens Abbruch: sobald sie sicher über <paramref name="Grenze"/> liegt, kommt Grenze + 1.
        /// </summary>
        public static int ukkonen(string s1, string s2, int Grenze) {
            if (Math.Abs(s1.Length - s2.Length) > Grenze) return Grenze + 1;
            int[] vorher = Enumerable.Range(0, s2.Length + 1).ToArray(), zeile = new int[s2.Length + 1];
            for (int i = 1; i <= s1.Length; i++) {
                zeile[0] = i;
                int min = i;
                for (int j = 1; j <= s2.Length; j++) {
                    zeile[j] = Math.Min(Math.Min(zeile[j - 1], vorher[j]) + 1, vorher[j - 1] + (s1[i - 1] == s2[j - 1] ? 0 : 1));
                    min = Math.Min(min, zeile[j]);
                }
                // Values along a row never fall in later rows, so the distance is already too big.
                if (min > Grenze) return Grenze + 1;
                (vorher, zeile) = (zeile, vorher);
            }
            return Math.Min(vorher[s2.Length], Grenze + 1);
        }

        /// <summary>
        /// Damerau-Levenshtein-Distanz (Einfügen, Löschen, Ersetzen, Vertauschen benachbarter Zeichen; optimal string alignment).
        /// </summary>
        public static int dld(string s1, string s2) {
            int[,] d = new int[s1.Length + 1, s2.Length + 1];
            for (int i = 0; i <= s1.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++) d[0, j] = j;
            for (int i = 1; i <= s1.Length; i++)
                for (int j = 1; j <= s2.Length; j++) {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j], d[i, j - 1]) + 1, d[i - 1, j - 1] + (s1[i - 1] == s2[j - 1] ? 0 : 1));
                    if (i > 1 && j > 1 && s1[i - 1] == s2[j - 2] && s1[i - 2] == s2[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[s1.Length, s2.Length];
        }
    }
}
