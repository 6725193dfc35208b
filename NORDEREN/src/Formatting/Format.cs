/*
 * Turns values and strings into display text and takes addresses and person names apart.
 * StringReplace fills "%key%" placeholders from a dictionary, trying longer keys first. The static
 * helpers of Format read numbers and dates whatever culture wrote them, split a street line into
 * street and house number, and split a full name into salutation, titles, first names and surname.
 * A Format instance reads a semicolon-separated file that maps keys to a type and a format string,
 * and doFormat applies that mapping. The static constructor lowercases Titel and builds
 * TitelSorted, and the name parsing depends on both arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Collections.Specialized;
using NORDEREN.Collections;

namespace NORDEREN.Formatting
{
    public class Replace
    {
        /// <summary>
        /// Shared with subclasses and may be null; in that case StringReplace.Process hands its
        /// input back unchanged.
        /// </summary>
        protected System.Collections.IDictionary Lookup;
        public Replace(System.Collections.IDictionary Lookup)
        {
            this.Lookup = Lookup;
        }
    }
    public class StringReplace : Replace
    {
        /// <summary>
        /// Holds the keys of Lookup, copied once in the constructor; keys added to Lookup later are
        /// never replaced.
        /// </summary>
        private readonly List<string> Keys = null;
        public StringReplace(System.Collections.IDictionary Lookup) : base(Lookup)
        {
            Keys = new List<string>();
            if (Lookup == null) return;
            // Every key must be a string, because the foreach cast throws for any other key type.
            foreach (string k in Lookup.Keys) Keys.Add(k);
            // Longest keys come first, so with short or empty escape strings a key such as
            // "NameLang" is replaced before "Name" could consume its prefix. Keys of equal length
            // keep no fixed order.
            Keys.Sort((s1, s2) => s2.Length.CompareTo(s1.Length));
        }
        /// <summary>
        /// Public fields: set both before calling Process to use other placeholder delimiters.
        /// </summary>
        public string EscapeLeft = "%";
        public string EscapeRight = "%";
        /// <summary>
        /// Each call appends the input, each key, value and intermediate result to
        /// StringReplace.log in the temp folder. Keys are applied one after another on the growing
        /// result, so a value that itself contains a later key's placeholder is replaced too. Keys
        /// whose value is null are skipped and their placeholders stay. A null Pattern is returned
        /// as null.
        /// </summary>
        public string Process(string Pattern)
        {
            StreamWriter log = new StreamWriter(Path.Combine(Path.GetTempPath(), "StringReplace.log"), true);
            log.WriteLine();
            log.WriteLine(Pattern);
            if (Lookup != null && Pattern != null)
                foreach (string k in Keys)
                {
                    log.WriteLine("key: " + k);
                    if (Lookup[k] != null)
                    {
                        log.WriteLine("lookup: " + Lookup[k].ToString());
                        string s = Lookup[k].ToString();
                        // Doubles use the invariant culture, so {"n": 3.5} turns "x=%n%" into
                        // "x=3.5" even under de-DE. Every other type uses its own ToString.
                        if (Lookup[k] is double)
                            s = ((double)Lookup[k]).ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
                        Pattern = Pattern.Replace(EscapeLeft + k + EscapeRight, s);
                        log.WriteLine("result: " + Pattern);
                    }
                }
            log.Flush();
            log.Close();
            return Pattern;
        }
    }

    public class Format
    {

        /// <summary>
        /// IFormattable values are formatted in the current culture, since the provider is null.
        /// Any other value goes through its string form: date first, then number, otherwise the
        /// object itself is returned, which need not be a string. Data must not be null, because
        /// ToString is called on it.
        /// </summary>
        public static object FormatData(object Data, string Format)
        {
            if (Data is System.IFormattable) return ((System.IFormattable)Data).ToString(Format, null);
            else
            {
                string s = Data.ToString();
                DateTime dt;
                // A number such as "3.5", "1,5" or "1.234,56" is no date, although DateTime.TryParse
                // takes it for one under de-DE ("1.234,5" as a day in the year 234).
                if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^\s*[-+]?(\d+|\d{1,3}([.,]\d{3})+)([.,]\d+)?\s*$") && DateTime.TryParse(s, out dt)) return dt.ToString(Format);
                decimal d;
                // decimal.TryParse in the current culture only decides whether the text is a
                // number. The value comes from Str2Dbl, so "1.234,56" becomes 1234.56 before
                // Format is applied.
                if (decimal.TryParse(s, out d)) return Str2Dbl(s).ToString(Format);
                return Data;
            }
        }

        /// <summary>
        /// Drops every char that is not a digit, '.' or ','; the last separator left becomes the
        /// decimal point and the others are removed, e.g. "1.234,56" gives 1234.56 and "1,234"
        /// gives 1.234. A leading '-' makes it negative, and an empty result gives 0.
        /// </summary>
        public static double Str2Dbl(string str)
        {
            if (str == null) throw new ArgumentNullException("str");
            // The sign is read before the loop below strips the '-'.
            bool negativ = str.TrimStart().StartsWith("-");
            // Zeichen kommen einige übrig, die NumberDecimal nicht zurechtkommt.
            for (int i = str.Length - 1; i >= 0; i--) if (!char.IsDigit(str[i]) && str[i] != '.' && str[i] != ',') str = str.Remove(i, 1);
            // 2 Punkte. Einer ist aber ungültig. Einer ist der Tausender
            // Einer ist der Dezimalpunkt. Was ist wo?
            // Strategie: Raus mit dem weiteren
            bool hit = false;
            string s2 = "";
            // Walks right to left, so the first separator met is the rightmost one. It alone
            // becomes '.', e.g. "-1.234.567,8" turns into "1234567.8" and then -1234567.8.
            for (int i = str.Length - 1; i >= 0; i--)
                if (str[i].Equals('.') || str[i].Equals(','))
                {
                    if (!hit)
                    {
                        hit = true;
                        s2 = '.' + s2;
                    }
                }
                else
                    s2 = str[i].ToString() + s2;
            // Trennung wird auf "." gesetzt. Damit ist die String-Formatierung invariant.
            double erg = double.NaN;
            // When parsing fails, TryParse sets erg to 0, which replaces the NaN above; "abc"
            // therefore gives 0.
            double.TryParse(s2, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out erg);
            return negativ ? -erg : erg;
        }
        #region Formate aus Datei
        private readonly string FormatDatei;
        /// <summary>
        /// Maps the first field of each file line to "type;spec", the second and third fields
        /// joined again.
        /// </summary>
        private readonly ListDictionary Formate = new ListDictionary();
        public Format(string FormatDatei)
        {
            this.FormatDatei = FormatDatei;
            // Each line must hold at least three ';'-separated fields or the indexing throws. A
            // repeated key makes ListDictionary.Add throw.
            StreamReader r = new StreamReader(FormatDatei);
            string buf;
            while ((buf = r.ReadLine()) != null)
            {
                string[] s = buf.Split(';');
                Formate.Add(s[0], s[1] + ";" + s[2]);
            }
        }
        /// <summary>
        /// A null value gives "". An unknown key or a type other than Date or Currency gives
        /// value.ToString(). Any parse or format exception is written to debug output and also
        /// falls back to value.ToString().
        /// </summary>
        public string doFormat(object value, string key)
        {
            if (value == null)
                return "";
            try
            {
                if (Formate.Contains(key))
                {
                    string format_type = Formate[key].ToString().Split(';')[0];
                    string format_spec = Formate[key].ToString().Split(';')[1];
                    switch (format_type)
                    {
                        case "Date":
                            // Parses with the current culture.
                            DateTime dt = DateTime.Parse(value.ToString());
                            return dt.ToString(format_spec ?? "dd.MM.yyyy");
                        case "Currency":
                            string s = value.ToString();
                            // Every '.' becomes ',' before parsing with ',' as the decimal
                            // separator, so both 1234.5 and "1234,5" read as 1234.5.
                            s = s.Replace(".", ",");
                            double d = double.Parse(s, new NumberFormatInfo { NumberDecimalSeparator = ",", NumberGroupSeparator = "." });
                            return d.ToString(format_spec ?? "#,##0.00");
                        default: break;
                    }
                }
                return value.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Fehler in doFormat. " + ex.GetType().Name + ": " + ex.Message + "\nkey: " + (key ?? "null") + ", value: " + (value != null ? value.ToString() : "null"));
                return value.ToString();
            }
        }
        #endregion

        #region Strassen- und Hausnummer
        /// <summary>
        /// Fraction of ASCII letters in s: "12a" gives 1/3 and "Straße" gives 5/6, because 'ß' is
        /// not counted. The callers only pass non-empty tokens, so the division is never 0/0.
        /// </summary>
        static float Alpha(string s)
        {
            int alpha = 0;
            for (int i = 0; i < s.Length; i++) if (s[i] >= 'A' && s[i] <= 'Z' || s[i] >= 'a' && s[i] <= 'z') alpha++;
            return (float)alpha / s.Length;
        }
        /// <summary>
        /// Splits on spaces and tabs; a token counts as a word when more than half of it is
        /// letters. With three or more tokens, words after the first are added to the street until
        /// a non-word or the last token appears. "Straße des 17. Juni 5" stops at "17." and gives
        /// ["Straße des", "17. Juni 5"]. A last token that is exactly half letters, such as "1a" in
        /// "Am Weg 1a", joins the street.
        /// </summary>
        static string[] SplitStrasseHausNr(string S)
        {
            string[] sub = S.Split(" \t".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            float[] isalp = new float[sub.Length];
            for (int i = 0; i < sub.Length; i++) isalp[i] = Alpha(sub[i]);
            switch (sub.Length)
            {
                case 0: return new string[] { "", "" };
                case 1: return new string[] { sub[0].Trim(), "" };
                case 2:
                    // The second token is the number when it is mostly non-letters or shorter than
                    // 4 chars, so "Hauptstr. 12a" splits but "Am Hof" also yields "Hof" as the
                    // number.
                    if (isalp[1] < 0.5 || sub[1].Length < 4) return new string[] { sub[0].Trim(), sub[1].Trim() };
                    else return new string[] { sub[0].Trim() + " " + sub[1].Trim(), "" };
                default:
                    int i2 = 1;
                    string s1 = sub[0].Trim();
                    while (isalp[i2] > 0.5 && i2 < sub.Length - 1) s1 = s1 + " " + sub[i2++];
                    if (i2 == sub.Length - 1)
                        if (isalp[i2] < 0.5)
                        {
                            return new string[] { s1.Trim(), sub[i2].Trim() };
                        }
                        else
                        {
                            return new string[] { s1.Trim() + " " + sub[i2].Trim(), "" };
                        }
                    else
                    {
                        string s2 = "";
                        while (i2 < sub.Length) s2 = s2 + " " + sub[i2++].Trim();
                        return new string[] { s1.Trim(), s2.Trim() };
                    }
            }
        }
        /// <summary>
        /// Each call splits the whole string again.
        /// </summary>
        public static string SplitHausNr(string StrasseUndHausnummer) { return SplitStrasseHausNr(StrasseUndHausnummer)[1]; }
        public static string SplitStrasse(string StrasseUndHausnummer) { return SplitStrasseHausNr(StrasseUndHausnummer)[0]; }
        #endregion
        #region Kapitel   2.2
        /// <summary>
        /// maennlich is 0, so a PersData without a recognised salutation reports maennlich.
        /// </summary>
        public enum Geschlecht
        {
            maennlich = 0,
            weiblich = 1,
            anders = 2
        }
        public struct PersData
        {
            public Geschlecht Geschlecht;
            public string Titel;
            public string Vorname;
            public string Nachname;
        }
        /// <summary>
        /// Keys are lowercase; IstAnrede lowercases its input before the lookup.
        /// </summary>
        public static readonly Dictionary<string, Geschlecht> Anreden = new Dictionary<string, Geschlecht>
        {
            {"herr",Geschlecht.maennlich},
            {"frau",Geschlecht.weiblich}
        };
        /// <summary>
        /// The order of this list ranks titles in SortTitel. The static constructor replaces it
        /// with a lowercase copy.
        /// </summary>
        public static readonly string[] Titel = new string[] {
                "Dr.","Doktor","med.","rer.","nat.","dent.","oec.","jur.","troph.","Dipl.","Diplom",
                "Ing.","Ingenieur","Prof.","Professor","Phil.","Psych.",
                "Psychologe","Psychologin","Biologe","Biologin",
                "Kffr.","Kauffr.","Kauffrau","Kfm.","Kffm.","Kaufmann",
                "Sozialpädagogin","Sozialpädagoge",
                "Master", "Bachelor","Juristin","Jurist","Betriebswirt","Betriebswirtin",
                "Volkswirtin","Volkswirt","Medienwirtin","Medienwirt", "(FH)","(VWA)"
            };
        /// <summary>
        /// Sorted copy for Array.BinarySearch in IstTitelTeil. Titel itself keeps the ranking
        /// order.
        /// </summary>
        public static readonly string[] TitelSorted;
        static Format()
        {
            Titel = Array.ConvertAll(Titel, t => t.ToLower());
            TitelSorted = new string[Titel.Length];
            Array.Copy(Titel, TitelSorted, Titel.Length);
            Array.Sort(TitelSorted);
        }
        private static bool IstAnrede(string str)
        {
            return Anreden.ContainsKey(str.ToLower());
        }
        private static bool IstTitelTeil(string str)
        {
            // "Dipl.-Ing." or "Dr.-Ing." joins title parts with a hyphen.
            return Array.TrueForAll(str.Split('-'), t => Array.BinarySearch(TitelSorted, t.ToLower()) >= 0);
        }
        /// <summary>
        /// The last token is always the surname, even in "Schulz, Anna", which gives Nachname
        /// "Anna". Moving left, first names are collected until a title or salutation is met; then
        /// titles, the salutation and further titles follow. "Frau Dr. med. Anna Maria Schulz"
        /// gives weiblich, Vorname "Anna Maria" and Titel "Dr. med.". Tokens left over before that
        /// are ignored. With a single token, Vorname and Titel stay null.
        /// </summary>
        public static PersData SplitName(string str)
        {
            PersData dat = new PersData();
            string[] part = str.Split(" ,+;#/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (part.Length != 0)
            {
                dat.Nachname = part[part.Length - 1];
                int i = part.Length - 2;
                while (i >= 0)
                {
                    if (IstAnrede(part[i]) || IstTitelTeil(part[i]))
                        break;
                    // Tokens are collected right to left, so each goes in front of those already
                    // taken: "Hans Peter" stays in that order.
                    dat.Vorname = part[i--] + " " + dat.Vorname;
                }
                while (i >= 0 && IstTitelTeil(part[i]))
                    dat.Titel += " " + part[i--];
                if (i >= 0 && IstAnrede(part[i]))
                    dat.Geschlecht = Anreden[(part[i--]).ToLower()];
                while (i >= 0 && IstTitelTeil(part[i]))
                    dat.Titel += " " + part[i--];
                dat.Titel = SortTitel(dat.Titel);
                if (!string.IsNullOrEmpty(dat.Vorname))
                    dat.Vorname = dat.Vorname.Trim();
                if (!string.IsNullOrEmpty(dat.Titel))
                    dat.Titel = dat.Titel.Trim();
            }
            return dat;
        }

        private static string SortTitel(string p)
        {
            if (p == null) return null;
            string[] s = p.Split(" ,+;#/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            // Ranks tokens by their index in Titel; unknown tokens get -1 and come first. The sort
            // is not stable, so equally ranked tokens may swap. Tokens keep their original casing.
            Array.Sort(s, (x, y) =>
                      Array.IndexOf(Titel, x.ToLower()).CompareTo(Array.IndexOf(Titel, y.ToLower())));
            return s.Concatenate(" ");
        }
        #endregion




    }
}
