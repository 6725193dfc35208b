/*
 * Tests how companies, persons and contracts are recognised. Query.Erkenne returns a score where 1
 * is a full match, Distance returns 0 for identical records, and Erklaere and the Explain methods
 * render the reasoning as German text. The helpers build one fixed company and contracts around
 * it, so each test varies only the fields it examines. Passing true normalises the weights, so a
 * match on the only fields compared can still reach 1.
 */
using System;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using Erkennung.Vertraege;
using Xunit;

namespace Tests.Erkennung
{
    public class ErkennungTests
    {
        /// <summary>
        /// A fixed begin date, so contracts that use the default agree on this field.
        /// </summary>
        static readonly DateTime Beginn = new DateTime(2020, 1, 1);

        /// <summary>
        /// The company has Bafin number 5312 and one agency number, A-100; the tests below match
        /// against these.
        /// </summary>
        static LGesellschaft Allianz() => new LGesellschaft(1, "Allianz Versicherungs-AG", "Allianz", null, "5312", new[] { "A-100" });

        /// <summary>
        /// A null beginn falls back to Beginn, and vp is passed as the last constructor argument.
        /// </summary>
        static VpVertrag Vertrag(string pnr, Person vn, Person vp, DateTime? beginn = null) =>
            new VpVertrag(pnr, Allianz(), 7, "KV", "G1", vn, beginn ?? Beginn, 1, vp);

        [Fact]
        public void Gesellschaft_wird_an_Bafin_Agenturnummer_oder_Namen_erkannt()
        {
            var lg = Allianz();
            // "53 12" matches "5312" and "A 100" matches "A-100", so spaces and hyphens are
            // ignored in the comparison.
            Assert.Equal(1f, Query.Erkenne(new SGesellschaft(null, "53 12", null), lg));
            Assert.Equal(1f, Query.Erkenne(new SGesellschaft(null, null, new[] { "A 100" }), lg));
            // agency numbers compare without regard to case, as the Bafin does
            Assert.Equal(1f, Query.Erkenne(new SGesellschaft(null, null, new[] { "a-100" }), lg));
            // only the name is known: the short name matches, normalising lifts the name weight to 1
            Assert.Equal(1f, Query.Erkenne(lg, new SGesellschaft("Allianz", null, null), true), 3);
            // Unnormalised, a match on the name alone yields only the name weight of 0.2.
            Assert.Equal(0.2f, Query.Erkenne(lg, new SGesellschaft("Allianz", null, null)), 3);
            // The full name appears without spaces or hyphens, followed by the short name in
            // brackets, the Bafin number and the count of agency numbers.
            Assert.Equal("AllianzVersicherungsAG [Allianz], Bafin 5312, eine ANr.", lg.ToString());
        }

        [Fact]
        public void Gesellschaften_ohne_Kurznamen_sind_nicht_namensgleich()
        {
            var a = new LGesellschaft(1, "Allianz", null, null, "1", null);
            var z = new LGesellschaft(2, "Zurich", null, null, "2", null);
            // Two different full names with no short name to compare stay below 0.05.
            Assert.True(Query.Erkenne(a, z) < 0.05f);
        }

        [Fact]
        public void Person_naechste_zuerst()
        {
            var gesucht = new Person("Anna", "Meier", new DateTime(1980, 5, 17), "D-12345");
            var gleich = new Person("anna", "Meier", new DateTime(1980, 5, 17), "12345");
            var aehnlich = new Person("Anna", "Maier", new DateTime(1981, 5, 17), "12399");
            var fremd = new Person("Bernd", "Schulz", new DateTime(1970, 1, 1), "80331");
            // Case and the "D-" postcode prefix are ignored, giving distance 0.
            Assert.Equal(0d, gleich.Distance(gesucht), 5);
            // One changed letter, a birth year one apart and a different postcode give a middle
            // distance.
            Assert.InRange(aehnlich.Distance(gesucht), 0.1, 0.5);
            Assert.True(fremd.Distance(gesucht) > 0.9);
        }

        [Fact]
        public void Vertrag_mit_Zahlendreher_wird_vor_anderen_erkannt()
        {
            var vn = new Person("Anna", "Meier", null, "12345");
            // The query contract has a hyphenated number and names the company only by its Bafin
            // number. The candidate's last two digits are swapped (67 vs 76), yet it still scores
            // below 0.2.
            var qbe = new Vertrag("AB-1234567", new SGesellschaft(null, "5312", null), 7, null, null, vn, Beginn, null);
            var treffer = new Vertrag("AB1234576", Allianz(), 7, "KV", "G1", vn, Beginn, 1);
            var anderer = new Vertrag("XY9876543", Allianz(), 7, "KV", "G1", new Person("Bernd", "Schulz", null, "80331"), Beginn, 2);
            // Both distances go into the failure message, so a threshold miss shows the actual
            // values.
            double d1 = treffer.Distance(qbe, true), d2 = anderer.Distance(qbe, true);
            Assert.True(d1 < 0.2 && d2 > 0.5, $"{d1} {d2}");
        }

        [Fact]
        public void VpVertrag_wiegt_die_versicherte_Person()
        {
            // The weight set is chosen by contract type, and VpVertrag gets its own set.
            Assert.Equal("VpVertragsgewichte", Query.GetStandardgewichte(typeof(VpVertrag)).GetType().Name);
            var vn = new Person("Anna", "Meier", null, "12345");
            var qbe = Vertrag("AB1234567", vn, new Person("Max", "Meier", new DateTime(2010, 2, 3), "12345"));
            var gleicheVp = Vertrag("AB1234567", vn, new Person("Max", "Meier", new DateTime(2010, 2, 3), "12345"));
            var andereVp = Vertrag("AB1234567", vn, new Person("Eva", "Kunz", new DateTime(1990, 8, 9), "80331"));
            // The same VN and the same insured person give distance 0; a different insured person
            // moves the distance above 0.1.
            Assert.Equal(0d, gleicheVp.Distance(qbe, true), 5);
            Assert.True(andereVp.Distance(qbe, true) > 0.1);
        }

        [Fact]
        public void Erklaerungen()
        {
            var vn = new Person("Anna", "Meier", null, "12345");
            var a = Vertrag("AB1234567", vn, new Person("Max", "Meier", null, null));
            var b = Vertrag("AB1234567", vn, new Person("Eva", "Kunz", null, null));
            string text = a.Erklaere(b);
            // The explanation text uses a decimal comma, so a full match reads "1,00".
            Assert.Contains("Erkennung der Policennummer = 1,00", text);
            Assert.Contains("Erkennung der VP = 0,", text);
            // the weighted sum of the normalised weights is what the normalised distance is made of
            Assert.Contains($"Gewichtete Summe der normierten Erkennungen = {1 - a.Distance(b, true):#,##0.00}", text);
            var v = new Vertrag("AB1234567", null, null, null, null, vn, null, 1);
            Assert.Contains("Erkennung des VN = 1,00", v.Erklaere(new Vertrag("AB1234567", null, null, null, null, vn, null, 2)));

            // Both strings are compared in upper case; "MEIER" is the common substring at the
            // edge, and one character of "Meiers" is missing.
            Assert.StartsWith("Längster gemeinsamer Substring ('MEIER') am Rand → fehlende Zeichen: 1", Query.ExplainMatchByLcs("Meier", "Meiers"));
            // Of the ten characters in "AB-1234567", only the hyphen is disallowed, so it is
            // removed.
            Assert.Equal("9 von 10 Zeichen sind erlaubt → unerlaubte Zeichen werden entfernt Ergebnis: 'AB1234567'", Query.ExplainBereinigen("AB-1234567"));
            // An empty set of allowed characters keeps ASCII and drops only umlauts and the like
            Assert.Equal("Caf Strae 5", Query.Bereinigen("Café Straße 5", new char[0]));
        }

        [Fact]
        public void Zu_wenig_Restgewicht_ist_keine_Erkennung()
        {
            var a = new Vertrag("AB1", null, null, null, null, null, Beginn, 1);
            var b = new Vertrag(null, null, null, null, null, null, Beginn, 2);
            // a has a number and a begin date, b only the begin date; that single shared field
            // falls below the minimal residual weight, so the score is 0 even with normalisation.
            Assert.Equal(0f, Query.Erkenne(a, b, true));
            Assert.Contains("ist kleiner als das minimale Restgewicht", b.Erklaere(a));
            var p = new Person(null, null, null, "12345");
            // The only shared field is the postcode, which is too little weight, so the score is
            // 0.
            Assert.Equal(0f, Query.Erkenne(p, new Person("Anna", null, null, "12345"), true));
            // 0.31 + 0.23 of the person's weight remain: enough
            Assert.Equal(1f, Query.Erkenne(new Person("Anna", "Meier", null, null), new Person("Anna", "Meier", null, "1"), true), 4);
        }

        [Fact]
        public void Fehlende_Felder_zaehlen_weder_fuer_noch_gegen()
        {
            var vn = new Person("Anna", "Meier", null, "12345");
            var voll = new Vertrag("AB1234567", Allianz(), 7, "KV", "G1", vn, Beginn, 1);
            var ohneVn = new Vertrag("AB1234567", Allianz(), 7, "KV", "G1", null, Beginn, 2);
            var andererVn = new Vertrag("AB1234567", Allianz(), 7, "KV", "G1", new Person("Eva", "Kunz", null, "80331"), Beginn, 3);
            Assert.Equal(1f, Query.Erkenne(voll, ohneVn, true), 4);
            // Unnormalised, the pair without a VN scores 0.87 instead of 1.
            Assert.Equal(0.87f, Query.Erkenne(voll, ohneVn), 4);
            // Unlike a missing VN, a different VN counts against the match and pulls even the
            // normalised score below 0.9.
            Assert.True(Query.Erkenne(voll, andererVn, true) < 0.9f);
            // Scaling a contract with a person's weight set throws, because the weight set must
            // fit the record type.
            Assert.Throws<InvalidOperationException>(() => voll.Skaliere(new Person.Personengewichte()));
        }
    }
}
