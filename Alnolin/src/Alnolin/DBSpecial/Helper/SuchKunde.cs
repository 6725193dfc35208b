/*
 * Holds customer search criteria as lists of values, decides whether they suffice for a search,
 * and normalizes them in place. Bereinige runs each list through its Suchwerte normalizer and
 * derives TelefonSuffixe from the normalized phone numbers, while Kopie gives a new instance with
 * separate lists. As a record with get-only list properties, equality compares list references,
 * not list contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    public sealed record SuchKunde
    {
        public List<string> Namen { get; } = new();
        public List<string> Vornamen { get; } = new();
        public List<DateTime> Geburtsdaten { get; } = new();
        public List<string> Postleitzahlen { get; } = new();
        public List<string> Kundennummern { get; } = new();
        public List<string> Telefonnummern { get; } = new();
        internal List<string> TelefonSuffixe { get; } = new();
        public List<string> Emails { get; } = new();
        public List<string> Berufe { get; } = new();
        public List<string> Antragsnummern { get; } = new();
        public List<string> Policennummern { get; } = new();

        private const int MinTelefonSuffixLaenge = 7;

        /// <summary>
        /// True with a customer or policy number, with a name plus a first name or postal code, or
        /// with any birth date, phone, email or application number. One name plus one postal code
        /// is searchable, while a name alone or professions alone are not.
        /// </summary>
        public bool IstSuchbar
        {
            get
            {
                bool hatName = Namen.Count > 0 &&
                               (Vornamen.Count > 0 || Postleitzahlen.Count > 0);
                bool hatEindeutig = Geburtsdaten.Count > 0 ||
                                    Telefonnummern.Count > 0 ||
                                    Emails.Count > 0 ||
                                    Antragsnummern.Count > 0;
                return Kundennummern.Count > 0 || hatName || hatEindeutig || Policennummern.Count > 0;
            }
        }

        /// <summary>
        /// Copies the public lists into a new instance; TelefonSuffixe is filled only by Bereinige.
        /// </summary>
        internal SuchKunde Kopie()
        {
            var kopie = new SuchKunde();

            kopie.Namen.AddRange(Namen);
            kopie.Vornamen.AddRange(Vornamen);
            kopie.Geburtsdaten.AddRange(Geburtsdaten);
            kopie.Postleitzahlen.AddRange(Postleitzahlen);
            kopie.Kundennummern.AddRange(Kundennummern);
            kopie.Telefonnummern.AddRange(Telefonnummern);
            kopie.Emails.AddRange(Emails);
            kopie.Berufe.AddRange(Berufe);
            kopie.Antragsnummern.AddRange(Antragsnummern);
            kopie.Policennummern.AddRange(Policennummern);

            return kopie;
        }

        internal void Bereinige()
        {
            Suchwerte.Bereinige(Namen, NormText);
            Suchwerte.Bereinige(Vornamen, NormText);

            // ToArray materializes the dates before Clear, since the lazy query reads Geburtsdaten
            // itself; times are dropped, so the same day given twice collapses to one entry.
            var geburtsdaten = Geburtsdaten.Select(d => d.Date).Distinct().ToArray();
            Geburtsdaten.Clear();
            Geburtsdaten.AddRange(geburtsdaten);

            Suchwerte.Bereinige(Postleitzahlen, NormPlz);
            Suchwerte.Bereinige(Kundennummern, NormNummer);
            Suchwerte.Bereinige(Telefonnummern, NormTelefon);
            // Suffixes are rebuilt after Telefonnummern is normalized, so they come from cleaned
            // numbers, and suffixes from an earlier call are removed first.
            TelefonSuffixe.Clear();
            AddBereinigt(TelefonSuffixe, Telefonnummern, NormTelefonSuffix);
            Suchwerte.Bereinige(Emails, NormEmail);
            Suchwerte.Bereinige(Berufe, NormText);
            Suchwerte.Bereinige(Antragsnummern, NormVertragsnummer);
            Suchwerte.Bereinige(Policennummern, NormVertragsnummer);
        }

        /// <summary>
        /// Appends each normalized value once, skipping values that normalize to an empty string;
        /// the target list is not cleared here.
        /// </summary>
        private static void AddBereinigt(List<string> ziel, IEnumerable<string> werte, Func<string, string> norm)
        {
            foreach (var wert in werte.Select(norm).Where(w => w.Length > 0).Distinct())
                ziel.Add(wert);
        }

        internal static string NormTelefon(string value) => Suchwerte.Telefon(value);
        internal static string NormTelefonSuffix(string value) => Suchwerte.TelefonSuffix(value, MinTelefonSuffixLaenge);
        internal static string NormPlz(string value) => Suchwerte.Plz(value);
        internal static string NormEmail(string value) => Suchwerte.Email(value);
        /// <summary>
        /// Customer numbers use the same normalization as application and policy numbers.
        /// </summary>
        internal static string NormNummer(string value) => NormVertragsnummer(value);
        internal static string NormVertragsnummer(string value) => Suchwerte.Nummer(value);
        internal static string NormText(string value) => Suchwerte.Text(value);
    }
}
