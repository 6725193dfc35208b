/*
 * Compares people by surname, first name, birth date and postal code. ErkenneI grades each field
 * on its own scale, from an exact match down to partial rules. The nested Personengewichte then
 * combines those grades using weights that Skaliere zeroes for fields this side lacks and that
 * Normiere rescales to a sum of one. Surname and first name share one fuzzy string rule, while
 * birth dates and postal codes each have their own graded tiers.
 */
using System;
using System.Linq;
using NORDEREN.Sys;
using Erkennung.Base;

namespace Erkennung.Personen
{
    [GewichtsvektorAttribut(typeof(Personengewichte))]
    public class Person : Query
    {
        #region Felder
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public DateTime? Geburtsdatum { get; set; }
        public string Postleitzahl { get; set; }
        #endregion

        #region Konstruktoren
        public Person() { }
        /// <summary>
        /// Names are trimmed, the postal code is passed through Filter with the ten digit
        /// characters, and null inputs stay null.
        /// </summary>
        public Person(string Vorname, string Nachname, DateTime? Geburtsdatum, string Postleitzahl)
        {
            this.Vorname = Vorname?.Trim();
            this.Nachname = Nachname?.Trim();
            this.Geburtsdatum = Geburtsdatum;
            this.Postleitzahl = Postleitzahl == null ? null : Postleitzahl.Filter("0123456789".ToCharArray());
        }
        #endregion

        public override string ToString()
        {
            return $"{Vorname} {Nachname}";
        }

        /// <summary>
        /// Throws for a non-person. The birth date and postal code matchers read this object's own
        /// fields, while the name matcher takes both values explicitly.
        /// </summary>
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            var p = q as Person;
            if (p == null)
                throw new InvalidOperationException("Personen können nur andere Personen erkennen");
            var i = new Personengewichte()
            {
                Geburtsdatum = match(p.Geburtsdatum),
                Postleitzahl = matchStr(p.Postleitzahl),
                Name = match(Nachname, p.Nachname),
                Vorname = match(Vorname, p.Vorname)
            };
            return i;

        }
        /// <summary>
        /// Each null or empty field on this side zeroes its weight, so it cannot count for or
        /// against a match.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            var gew = g as Personengewichte;
            if (gew == null)
                throw new InvalidOperationException("Personen können nur Personen skalieren!");
            if (string.IsNullOrEmpty(this.Nachname))
                gew.Name = 0f;
            if (string.IsNullOrEmpty(this.Vorname))
                gew.Vorname = 0f;
            if (this.Geburtsdatum == null)
                gew.Geburtsdatum = 0f;
            if (string.IsNullOrEmpty(this.Postleitzahl))
                gew.Postleitzahl = 0f;
        }

        #region matcher
        /// <summary>
        /// Tiers are checked in order and the first that fits wins: same date and time, same month
        /// and day in another year (0.6), same year (0.3), then less than 30 days apart (0.2).
        /// Example: two dates 16 days apart across New Year score 0.2, while two dates 17 days
        /// apart within one year already score 0.3 on the year tier.
        /// </summary>
        float match(DateTime? other)
        {
            if (Geburtsdatum == null || other == null)
                return ZONK;
            if (Geburtsdatum == other)
                return VOLLER_MATCH;
            if (Geburtsdatum.Value.Month == other.Value.Month
                && Geburtsdatum.Value.Day == other.Value.Day)
                return 0.6f;
            if (Geburtsdatum.Value.Year == other.Value.Year)
                return 0.3f;
            if (Math.Abs((Geburtsdatum.Value - other.Value).TotalDays) < 30)
                return 0.2f;
            return ZONK;
        }
        /// <summary>
        /// Only leading characters count: the whole code equal is full, the first 4 equal gives
        /// 0.9, 3 gives 0.7 and 2 gives 0.4. Example: 12345 against 12399 fails on 4 and scores 0.7
        /// on 3.
        /// </summary>
        float matchStr(string other)
        {
            if (string.IsNullOrEmpty(Postleitzahl) || string.IsNullOrEmpty(other))
                return ZONK;
            if (Postleitzahl == other)
                return VOLLER_MATCH;
            if (match(Postleitzahl, other, 4))
                return 0.9f;
            if (match(Postleitzahl, other, 3))
                return 0.7f;
            if (match(Postleitzahl, other, 2))
                return 0.4f;
            return ZONK;
        }
        /// <summary>
        /// Returns false when either string is shorter than len; otherwise compares the first len
        /// characters ordinally and case-sensitively.
        /// </summary>
        internal static bool match(string a, string b, int len)
        {
            if (a.Length < len || b.Length < len)
                return false;
            return string.Compare(a, 0, b, 0, len, StringComparison.Ordinal) == 0;
        }
        /// <summary>
        /// Case-insensitive equality is full. Containment sets 0.8, but a prefix or suffix match
        /// then lowers it to 0.6, because every prefix or suffix is also contained. So Ann inside
        /// Joanna scores 0.8, while Maria at the start of Marianne scores 0.6. The larger of that
        /// value and MatchByDld is returned.
        /// </summary>
        internal static float match(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return ZONK;
            if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
                return VOLLER_MATCH;
            float cont = 0f;
            if (a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0
                || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0)
                cont = 0.8f;
            if (a.StartsWith(b, StringComparison.OrdinalIgnoreCase)
                || b.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                || a.EndsWith(b, StringComparison.OrdinalIgnoreCase)
                || b.EndsWith(a, StringComparison.OrdinalIgnoreCase))
                cont = 0.6f;
            return Math.Max(cont, MatchByDld(a, b));

        }
        #endregion

        /// <summary>
        /// Implementiert die personenspezifischen Gewichte.
        /// </summary>
        public class Personengewichte : Gewichtsvektor
        {
            #region Eigenschaften
            /// <summary>
            /// Das Gewicht des Nachnamens.
            /// </summary>
            public float Name { get; set; } = 0.31f;
            /// <summary>
            /// Das Gewicht des Vornamens.
            /// </summary>
            public float Vorname { get; set; } = 0.23f;
            /// <summary>
            /// Das Gewicht des Geburtsdatums.
            /// </summary>
            public float Geburtsdatum { get; set; } = 0.25f;
            /// <summary>
            /// Das Gewicht der Postleitzahl.
            /// </summary>
            public float Postleitzahl { get; set; } = 0.21f;
            #endregion
            #region Konstruktoren
            public Personengewichte() { MinimalesRestgewicht = 0.3f; }
            #endregion
            #region Virtuals
            /// <summary>
            /// Unlike the other weight vectors there is no early return at a sum of one, so
            /// Restgewicht is always multiplied by wert. Example: without a birth date, wert = 0.75
            /// and Name becomes 0.31 / 0.75 ≈ 0.41.
            /// </summary>
            public override void Normiere()
            {
                var wert = Name + Vorname + Geburtsdatum + Postleitzahl;
                Restgewicht *= wert;
                if (wert == 0f)
                    return;
                this.Name /= wert;
                this.Vorname /= wert;
                this.Geburtsdatum /= wert;
                this.Postleitzahl /= wert;
            }
            /// <summary>
            /// A plain weighted sum with no shortcut for a full match on any single field.
            /// </summary>
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                var Erkennung = Vergleichsergebnis as Personengewichte;
                return Name * Erkennung.Name
                    + Vorname * Erkennung.Vorname
                    + Geburtsdatum * Erkennung.Geburtsdatum
                    + Postleitzahl * Erkennung.Postleitzahl;
            }
            public override string ToString()
            {
                return $"N={Name:#,##0.00}, V={Vorname:#,##0.00}, G={Geburtsdatum:#,##0.00}, P={Postleitzahl:#,##0.00}";
            }
            #endregion
        }
    }
}
