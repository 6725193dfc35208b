/*
 * Ranks existing customers against a set of search criteria and returns customer IDs with a score
 * of at most 100, best first. Suchen normalizes the criteria and builds one UNION query whose
 * branches each find customer IDs by a single criterion or a pair of criteria. Those IDs then go
 * into a temp table, and person, communication and contract data are loaded for them. The loaded
 * data is normalized the same way as the criteria and each person is tested field by field.
 * BewerteTreffer turns the hits into points, and each customer keeps the points of its best
 * person.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using NORDEREN.DB;

namespace Alnolin.DBSpecial.Helper
{
    internal static class KundenSuche
    {
        /// <summary>
        /// Weights for BewerteTreffer. Several of them together exceed MaxPunkte, so the sum is
        /// capped there: Antrag plus Police gives 93 + 93 = 186, reported as 100.
        /// </summary>
        private const int MaxPunkte = 100;
        private const int PunkteName = 25;
        private const int PunkteVorname = 15;
        private const int PunkteGeburtsdatum = 30;
        private const int PunktePlz = 15;
        private const int PunkteTelefon = 40;
        private const int PunkteTelefonSchwach = 12;
        private const int PunkteEmail = 70;
        private const int PunkteBeruf = 7;
        private const int PunkteAntrag = 93;
        private const int PunktePolice = 93;

        /// <summary>
        /// Match data of one person of a customer, built from several queries. Bereinige must run before any
        /// Hat* call, because the search side is compared after the same normalisation.
        /// </summary>
        private sealed class Kandidat
        {
            /// <summary>
            /// Strings and sets start empty so the Hat* checks and Bereinige never meet null. Only
            /// Geburtsdatum can stay unset, and HatGeburtsdatum treats that as no match.
            /// </summary>
            public Kandidat(decimal id)
            {
                ID = id;
                Kundennummer = string.Empty;
                Name = string.Empty;
                Vorname = string.Empty;
                Postleitzahl = string.Empty;
                Beruf = string.Empty;
                Telefonnummern = new HashSet<string>();
                TelefonSuffixe = new HashSet<string>();
                Emails = new HashSet<string>();
                Antragsnummern = new HashSet<string>();
                Policennummern = new HashSet<string>();
            }

            public decimal ID { get; }
            public string Kundennummer { get; set; }
            public string Name { get; set; }
            public string Vorname { get; set; }
            public DateTime? Geburtsdatum { get; set; }
            public string Postleitzahl { get; set; }
            public string Beruf { get; set; }
            public HashSet<string> Telefonnummern { get; }
            /// <summary>
            /// Derived from Telefonnummern in Bereinige and overwritten there, so values added to
            /// it directly do not last.
            /// </summary>
            public HashSet<string> TelefonSuffixe { get; }
            public HashSet<string> Emails { get; }
            public HashSet<string> Antragsnummern { get; }
            public HashSet<string> Policennummern { get; }

            /// <summary>
            /// One candidate per person of the customer; the copy shares the customer's phone,
            /// e-mail and contract sets.
            /// </summary>
            public Kandidat FuerPerson() => (Kandidat)MemberwiseClone();

            public bool HatKundennummer(SuchKunde suche) =>
                HatTreffer(suche.Kundennummern, Kundennummer);

            public bool HatName(SuchKunde suche) =>
                HatTreffer(suche.Namen, Name);

            public bool HatVorname(SuchKunde suche) =>
                HatTreffer(suche.Vornamen, Vorname);

            /// <summary>
            /// Birth dates are compared as dates only; a stored value's time part is cut off before
            /// the lookup.
            /// </summary>
            public bool HatGeburtsdatum(SuchKunde suche) =>
                Geburtsdatum.HasValue && suche.Geburtsdaten.Contains(Geburtsdatum.Value.Date);

            public bool HatPostleitzahl(SuchKunde suche) =>
                HatTreffer(suche.Postleitzahlen, Postleitzahl);

            public bool HatTelefon(SuchKunde suche) =>
                HatTreffer(suche.Telefonnummern, Telefonnummern);

            /// <summary>
            /// The weak phone test counts only when no full number matched, so a candidate earns
            /// either the full or the weak phone points, never both.
            /// </summary>
            public bool HatTelefonSchwach(SuchKunde suche) =>
                !HatTelefon(suche) && HatTreffer(suche.TelefonSuffixe, TelefonSuffixe);

            public bool HatEmail(SuchKunde suche) =>
                HatTreffer(suche.Emails, Emails);

            public bool HatBeruf(SuchKunde suche) =>
                HatTreffer(suche.Berufe, Beruf);

            public bool HatAntrag(SuchKunde suche) =>
                HatTreffer(suche.Antragsnummern, Antragsnummern);

            public bool HatPolice(SuchKunde suche) =>
                HatTreffer(suche.Policennummern, Policennummern);

            /// <summary>
            /// Uses the same SuchKunde normalizers as the search side, so both sides compare like
            /// with like. Values that normalize to an empty string drop out of the sets.
            /// </summary>
            public void Bereinige()
            {
                Kundennummer = SuchKunde.NormNummer(Kundennummer);
                Name = SuchKunde.NormText(Name);
                Vorname = SuchKunde.NormText(Vorname);
                Postleitzahl = SuchKunde.NormPlz(Postleitzahl);
                Beruf = SuchKunde.NormText(Beruf);
                Bereinige(Telefonnummern, SuchKunde.NormTelefon);

                // Suffixes are built from the already normalized numbers, so this must follow the
                // phone normalization above. The set is cleared first so earlier contents do not
                // linger.
                TelefonSuffixe.Clear();
                foreach (string suffix in Telefonnummern.Select(SuchKunde.NormTelefonSuffix).Where(n => n.Length > 0).Distinct())
                    TelefonSuffixe.Add(suffix);

                Bereinige(Emails, SuchKunde.NormEmail);
                Bereinige(Antragsnummern, SuchKunde.NormVertragsnummer);
                Bereinige(Policennummern, SuchKunde.NormVertragsnummer);
            }

            /// <summary>
            /// Normalizes a set in place. The new values are collected into an array before Clear,
            /// because a HashSet cannot change while it is being enumerated. Empty results are
            /// dropped, and values that normalize alike collapse into one.
            /// </summary>
            private static void Bereinige(HashSet<string> werte, Func<string, string> norm)
            {
                string[] normiert = werte.Select(norm).Where(w => w.Length > 0).Distinct().ToArray();
                werte.Clear();
                foreach (string wert in normiert)
                    werte.Add(wert);
            }

            private static bool HatTreffer(List<string> gesucht, string vorhanden)
            {
                // An empty search list or an empty stored value never counts as a match, so blank
                // fields cannot match each other. Case is ignored, as the SQL that found the
                // candidates compares.
                return gesucht.Count > 0 && vorhanden.Length > 0 && gesucht.Contains(vorhanden, StringComparer.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// A stored collection matches when any one of its values matches. An empty search list
            /// never matches.
            /// </summary>
            private static bool HatTreffer(List<string> gesucht, IEnumerable<string> vorhanden)
            {
                return gesucht.Count > 0 && vorhanden.Any(wert => HatTreffer(gesucht, wert));
            }
        }

        /// <summary>
        /// Yields one row per customer and person. The LEFT JOIN keeps customers without a person,
        /// with Name and Vorname NULL. Birth date and occupation fall back to the customer's own
        /// columns when the person has none.
        /// </summary>
        private const string PersonSuchdatenSql =
            "SELECT k.ID, k.Nummer AS Kundennummer, p.Name, p.Vorname, " +
            "CAST(COALESCE(p.Geburtsdatum, k.Geburtsdatum) AS date) AS Geburtsdatum, " +
            "k.Postleitzahl, COALESCE(p.Beruf, k.Beruf) AS Beruf\n" +
            "FROM Kunden k\n" +
            "LEFT JOIN Person p ON p.Kunden = k.ID\n" +
            "JOIN #tmpKundenSucheIDs tmp ON tmp.ID = k.ID";

        private const string KommunikationSuchdatenSql =
            "SELECT kk.Kunden AS ID, kk.Nummer\n" +
            "FROM KuKommunikation kk\n" +
            "JOIN #tmpKundenSucheIDs tmp ON tmp.ID = kk.Kunden";

        private const string VertragSuchdatenSql =
            "SELECT p.Kunden AS ID, v.Antragsnummer, v.PoliceNummer AS Policenummer\n" +
            "FROM Vertraege v\n" +
            "JOIN Person p ON p.ID = v.Person\n" +
            "JOIN #tmpKundenSucheIDs tmp ON tmp.ID = p.Kunden";

        /// <summary>
        /// Returns an empty list when the normalized criteria are not searchable or no branch finds
        /// an ID. Otherwise it returns one (ID, Punkte) pair per customer with more than zero
        /// points.
        /// </summary>
        public static List<(decimal ID, int Punkte)> Suchen(SuchKunde suche)
        {
            // Bereinige runs on the object Kopie returns, not on the caller's argument.
            suche = suche.Kopie();
            suche.Bereinige();

            if (!suche.IstSuchbar)
                return new List<(decimal, int)>();

            // The loading queries join #tmpKundenSucheIDs, a SQL Server session temp table, so
            // they must run on the same connection that Inject receives.
            using (System.Data.Common.DbConnection connection = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection())
            {
                decimal[] ids = ErmittleKandidatenIds(connection, suche);

                if (ids.Length == 0)
                    return new List<(decimal, int)>();

                List<Kandidat> kandidaten = LadeKandidaten(connection, ids);
                return BewerteKandidaten(suche, kandidaten);
            }
        }

        private static decimal[] ErmittleKandidatenIds(System.Data.Common.DbConnection connection, SuchKunde suche)
        {
            List<object> parameter = new List<object>();
            string abfrage = BaueKandidatenAbfrage(suche, parameter);

            if (abfrage == null)
                return Array.Empty<decimal>();

            // UNION already removes duplicate rows. Distinct checks the list again after RowId has
            // turned each value into a decimal.
            DataTable treffer = connection.Fill(abfrage, parameter.ToArray());
            return treffer.AsEnumerable().Select(RowId).Distinct().ToArray();
        }

        /// <summary>
        /// Appends name/value pairs to parameter and returns the UNION of every branch that has
        /// values, or null when none has. A name alone finds nothing: it needs Vorname or
        /// Postleitzahl beside it. Kundennummer, Geburtsdatum, Antrag, Police, Telefon and Email
        /// each suffice on their own.
        /// </summary>
        private static string BaueKandidatenAbfrage(SuchKunde suche, List<object> parameter)
        {
            List<string> abfragen = new List<string>();

            string kundennummer = BauePredicate(Suchwerte.SqlAlphaNum("k.Nummer"), "Kundennummer", suche.Kundennummern, parameter);
            if (kundennummer.Length > 0)
                abfragen.Add("SELECT k.ID FROM Kunden k WHERE " + kundennummer);

            string name = BauePredicate("p.Name", "Name", suche.Namen, parameter);
            string vorname = BauePredicate("p.Vorname", "Vorname", suche.Vornamen, parameter);
            if (name.Length > 0 && vorname.Length > 0)
                abfragen.Add("SELECT p.Kunden AS ID FROM Person p WHERE p.Kunden IS NOT NULL AND " + name + " AND " + vorname);

            // The names are bound a second time under their own prefix, so the PLZ branch carries
            // its own placeholders.
            string plzName = BauePredicate("p.Name", "NamePlz", suche.Namen, parameter);
            string plz = BauePredicate(Suchwerte.SqlDigits("k.Postleitzahl"), "Plz", suche.Postleitzahlen, parameter);
            if (plzName.Length > 0 && plz.Length > 0)
                abfragen.Add("SELECT k.ID FROM Kunden k JOIN Person p ON p.Kunden = k.ID WHERE " + plzName + " AND " + plz);

            // Dates are passed as boxed DateTime values without a time part, matching the CAST to
            // date on the SQL side.
            string geburtsdatum = BauePredicate("CAST(COALESCE(p.Geburtsdatum, k.Geburtsdatum) AS date)", "Geburtsdatum", suche.Geburtsdaten.Select(d => d.Date), d => d.Date, parameter);
            if (geburtsdatum.Length > 0)
                abfragen.Add("SELECT k.ID FROM Kunden k JOIN Person p ON p.Kunden = k.ID WHERE " + geburtsdatum);

            string antrag = BauePredicate(Suchwerte.SqlAlphaNum("v.Antragsnummer"), "Antrag", suche.Antragsnummern, parameter);
            if (antrag.Length > 0)
                abfragen.Add("SELECT p.Kunden AS ID FROM Vertraege v JOIN Person p ON p.ID = v.Person WHERE p.Kunden IS NOT NULL AND " + antrag);

            string police = BauePredicate(Suchwerte.SqlAlphaNum("v.PoliceNummer"), "Police", suche.Policennummern, parameter);
            if (police.Length > 0)
                abfragen.Add("SELECT p.Kunden AS ID FROM Vertraege v JOIN Person p ON p.ID = v.Person WHERE p.Kunden IS NOT NULL AND " + police);

            string telefon = BauePredicate(Suchwerte.SqlDigits("kk.Nummer"), "Telefon", suche.Telefonnummern, parameter);
            if (telefon.Length > 0)
                abfragen.Add("SELECT kk.Kunden AS ID FROM KuKommunikation kk WHERE " + telefon);

            string email = BauePredicate(Suchwerte.SqlEmail("kk.Nummer"), "Email", suche.Emails, parameter);
            if (email.Length > 0)
                abfragen.Add("SELECT kk.Kunden AS ID FROM KuKommunikation kk WHERE " + email);

            return abfragen.Count == 0 ? null : string.Join("\r\nUNION\r\n", abfragen);
        }

        private static string BauePredicate(string expr, string prefix, IEnumerable<string> values, List<object> parameter)
        {
            return BauePredicate(expr, prefix, values, DirectText, parameter);
        }

        private static string BauePredicate<T>(string expr, string prefix, IEnumerable<T> values, Func<T, object> norm, List<object> parameter)
        {
            object[] normValues = values.Select(norm).Where(value => value != null && !(value is string text && text.Length == 0)).Distinct().ToArray();

            // ToArray runs the lambda once per value right here, so the pairs are in parameter
            // before the caller builds the next predicate.
            string[] placeholders = normValues.Select(value =>
            {
                string name = string.Format(CultureInfo.InvariantCulture, "@{0}{1}", prefix, parameter.Count / 2);
                parameter.Add(name);
                parameter.Add(value);
                return name;
            }).ToArray();

            return placeholders.Length == 0 ? string.Empty : expr + " IN (" + string.Join(", ", placeholders) + ")";
        }

        /// <summary>
        /// Blank input becomes null so BauePredicate filters it out; any other text is only
        /// trimmed.
        /// </summary>
        private static object DirectText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Creates one customer-level Kandidat per ID and copies it for each person row. Phones,
        /// e-mails and contract numbers are then added to the customer-level object, and since the
        /// copies share those sets, every person of that customer sees them.
        /// </summary>
        private static List<Kandidat> LadeKandidaten(System.Data.Common.DbConnection connection, decimal[] ids)
        {
            connection.Inject(ids, "#tmpKundenSucheIDs", "ID");
            Dictionary<decimal, Kandidat> kandidaten = ids.ToDictionary(id => id, id => new Kandidat(id));
            List<Kandidat> personen = new List<Kandidat>();

            foreach (DataRow zeile in connection.Fill(PersonSuchdatenSql).Rows)
            {
                decimal id = RowId(zeile);
                // IDs come only from the temp table filled with ids, so the indexer finds every
                // row's candidate. Each person row is scored on its own.
                Kandidat kandidat = kandidaten[id].FuerPerson();
                personen.Add(kandidat);

                kandidat.Kundennummer = zeile.Field<string>("Kundennummer") ?? string.Empty;
                kandidat.Name = zeile.Field<string>("Name") ?? string.Empty;
                kandidat.Vorname = zeile.Field<string>("Vorname") ?? string.Empty;

                if (zeile.Field<DateTime?>("Geburtsdatum") is DateTime geburtsdatum)
                    kandidat.Geburtsdatum = geburtsdatum.Date;

                kandidat.Postleitzahl = zeile.Field<string>("Postleitzahl") ?? string.Empty;
                kandidat.Beruf = zeile.Field<string>("Beruf") ?? string.Empty;
            }

            foreach (DataRow zeile in connection.Fill(KommunikationSuchdatenSql).Rows)
            {
                // Adds to the customer-level candidate, not to a person copy; the copies made
                // above hold references to these same sets.
                Kandidat kandidat = kandidaten[RowId(zeile)];

                string nummer = zeile.Field<string>("Nummer");
                AddIfValue(kandidat.Telefonnummern, nummer);
                // The same raw value goes into both sets. Bereinige later drops it from either set
                // whose normalizer turns it into an empty string.
                AddIfValue(kandidat.Emails, nummer);
            }

            foreach (DataRow zeile in connection.Fill(VertragSuchdatenSql).Rows)
            {
                Kandidat kandidat = kandidaten[RowId(zeile)];

                AddIfValue(kandidat.Antragsnummern, zeile.Field<string>("Antragsnummer"));
                AddIfValue(kandidat.Policennummern, zeile.Field<string>("Policenummer"));
            }

            // Customers without a row keep their customer-level candidate.
            personen.AddRange(kandidaten.Values.Where(k => !personen.Any(p => p.ID == k.ID)));
            // Must run before scoring, because BewerteKandidaten compares against the normalized
            // search.
            foreach (Kandidat kandidat in personen)
                kandidat.Bereinige();

            return personen;
        }

        /// <summary>
        /// Returns at most one entry per customer, sorted by points descending and, for equal
        /// points, by ascending ID.
        /// </summary>
        private static List<(decimal ID, int Punkte)> BewerteKandidaten(SuchKunde suche, List<Kandidat> kandidaten)
        {
            List<(decimal ID, int Punkte)> treffer = new List<(decimal ID, int Punkte)>();

            foreach (Kandidat kandidat in kandidaten)
            {
                int punkte = BewerteTreffer(
                    kandidat.HatKundennummer(suche),
                    kandidat.HatName(suche),
                    kandidat.HatVorname(suche),
                    kandidat.HatGeburtsdatum(suche),
                    kandidat.HatPostleitzahl(suche),
                    kandidat.HatTelefon(suche),
                    kandidat.HatTelefonSchwach(suche),
                    kandidat.HatEmail(suche),
                    kandidat.HatBeruf(suche),
                    kandidat.HatAntrag(suche),
                    kandidat.HatPolice(suche));

                // A customer keeps the score of its best-matching person.
                int bisher = treffer.FindIndex(t => t.ID == kandidat.ID);
                // A score of 0 is never recorded, so customers whose persons all score 0 do not
                // appear. A later, higher score replaces the earlier one.
                if (punkte > 0 && bisher < 0)
                    treffer.Add((kandidat.ID, punkte));
                else if (bisher >= 0 && punkte > treffer[bisher].Punkte)
                    treffer[bisher] = (kandidat.ID, punkte);
            }

            return treffer
                .OrderByDescending(e => e.Punkte)
                .ThenBy(e => e.ID)
                .ToList();
        }

        /// <summary>
        /// Returns MaxPunkte at once for a customer number hit, for name with postcode and birth
        /// date, or for name and first name with phone or e-mail. Otherwise points add up and are
        /// capped. Name, first name and birth date give 25 + 15 + 30 = 70; e-mail and name give 70
        /// + 25 = 95.
        /// </summary>
        internal static int BewerteTreffer(
            bool kundennummer,
            bool name,
            bool vorname,
            bool geburtsdatum,
            bool plz,
            bool telefon,
            bool telefonSchwach,
            bool email,
            bool beruf,
            bool antrag,
            bool police)
        {
            if (kundennummer || (name && plz && geburtsdatum) || (vorname && name && telefon) || (vorname && name && email))
                return MaxPunkte;

            int punkte = 0;

            if (name)
                punkte += PunkteName;

            if (vorname)
                punkte += PunkteVorname;

            if (geburtsdatum)
                punkte += PunkteGeburtsdatum;

            if (plz)
                punkte += PunktePlz;

            if (telefon)
                punkte += PunkteTelefon;
            else if (telefonSchwach)
                punkte += PunkteTelefonSchwach;

            if (email)
                punkte += PunkteEmail;

            if (beruf)
                punkte += PunkteBeruf;

            if (antrag)
                punkte += PunkteAntrag;

            if (police)
                punkte += PunktePolice;

            return Math.Min(punkte, MaxPunkte);
        }

        /// <summary>
        /// Convert.ToDecimal accepts whichever numeric type the provider returns for ID.
        /// </summary>
        private static decimal RowId(DataRow row)
        {
            return Convert.ToDecimal(row["ID"], CultureInfo.InvariantCulture);
        }

        private static void AddIfValue(HashSet<string> values, string value)
        {
            // Null or whitespace is skipped. Other values are stored raw and normalized only in
            // Bereinige.
            if (string.IsNullOrWhiteSpace(value))
                return;

            values.Add(value);
        }
    }
}
