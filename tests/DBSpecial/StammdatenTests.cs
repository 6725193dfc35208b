/*
 * Inserts master-data rows with the Zeilen helpers and checks the helper and model lookups built
 * on them, each test in its own ID range. Validity periods use the shared Vorher and Nachher, one
 * year either side of today, so structure and direct-contract rows count as current on any day the
 * tests run. Several checks set a static helper beside its model counterpart: GesellschaftenHelper
 * against Gesellschaft, MandantenHelper against Mandant, and MitarbeiterHelper against
 * Mitarbeiter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using Xunit;
using static Tests.DBSpecial.Zeilen;

namespace Tests.DBSpecial
{
    /// <summary>Companies, products, tenants, employees (visible ones, direct contracts, GP21, nearby ones) and user settings.</summary>
    public class StammdatenTests
    {
        /// <summary>
        /// Start and end one year either side of today, so every period built from them contains
        /// the test day.
        /// </summary>
        static readonly DateTime Vorher = DateTime.Today.AddYears(-1), Nachher = DateTime.Today.AddYears(1);

        [Fact]
        public void Gesellschaften_und_Produkte()
        {
            Neu("Gesellschaften", "ID", 940001, "Nummer", "940001", "Name", "Alpha Versicherung", "Art", "Versicherer", "BaFinNummer", "1234");
            Neu("Gesellschaften", "ID", 940002, "Nummer", "940002", "Name", "Beta", "Art", "Bank");
            Neu("Produkte", "ID", 940101, "Gesellschaften", 940001, "Nummer", "P1", "langbezeichnung", "Risiko-LV", "Sparte", "010",
                "gueltig_ab", new DateTime(2020, 1, 1), "USt", true);

            Assert.Equal(("Alpha Versicherung", "1234"), (GesellschaftenHelper.GetName(940001), Gesellschaft.GetBaFinNummer(940001)));
            // Load ignores repeated IDs and the unknown 940099, and returns each existing company
            // once.
            Assert.Equal(new[] { "940001", "940002" }, Gesellschaft.Load(940002, 940001, 940002, 940099).Select(g => g.Nummer).OrderBy(n => n));
            // GetAll returns a DataTable whose ID column is read as decimal.
            Assert.Contains(GesellschaftenHelper.GetAll().Rows.Cast<DataRow>(), r => (decimal)r["ID"] == 940002);
            var p = new Produkt(940101);
            // The product's company, description, line of business, start date and VAT flag come
            // back typed as decimal, string, string, DateTime and bool.
            Assert.Equal((940001m, "Risiko-LV", "010", new DateTime(2020, 1, 1), true), (p.Gesellschaft, p.Langbezeichnung, p.Sparte, p.Gueltig_ab, p.USt));
            // A repeated ID loads the product only once.
            Assert.Single(Produkt.Load(940101, 940101));
            Assert.Contains(Produkt.GetProdukte(), x => x.ID == 940101);
        }

        [Fact]
        public void Mandanten_mit_Einstellungen_und_Stoergruenden()
        {
            Neu("Mandanten", "ID", 940201, "Name", "Vertrieb 940", "Nummer", "V940", "Art", "Vertrieb", "Strasse", "Ring", "Hausnummer", "1",
                "Postleitzahl", "20095", "Ort", "Hamburg", "Umsatzsteuer", true);
            Neu("Mandanten", "ID", 940202, "Name", "Extern 940", "Nummer", "E940", "Art", "Extern");
            Neu("EinstellungenArten", "ID", 940901, "Art", "Störgründe");
            // The tenant's disturbance setting is the text "101".
            Neu("MandantenEinstellungen", "Mandanten", 940201, "Art", 940901, "Wert", "101");
            Neu("MandantenEinstellungen", "Mandanten", 940202, "Art", 940901, "Wert", null);

            var m = Mandant.Cache[940201];
            // The asserted 5 is what "101" gives when read as binary digits.
            Assert.Equal(("Vertrieb 940", "V940", true, 5u), (m.Name, m.NameKurz, m.Umsatzsteuer, m.Stoergruende));
            // Street and house number, then "<br/>", then postcode and town.
            Assert.Equal("Ring 1<br/>20095 Hamburg", m.getAdresse());
            // with an empty setting (as without one) every disturbance counts
            Assert.Equal(("E940", 0xFFFFFFFFu), (MandantenHelper.GetNummer(940202), MandantenHelper.GetStoergruende(940202)));
            // an external login tenant sees only itself, an internal one every internal tenant
            Assert.Equal(new[] { 940202m }, Mandant.EigeneMandanten(940202).Select(x => x.ID));
            // The internal tenant's own list contains itself but not the external tenant.
            var eigene = Mandant.EigeneMandanten(940201, false).Select(x => x.ID).ToList();
            Assert.Contains(940201m, eigene);
            Assert.DoesNotContain(940202m, eigene);
            var alle = Mandant.AlleMandanten();
            // Einstellungen is keyed by the name of the setting type and holds the raw text.
            Assert.Equal("101", alle.Single(x => x.ID == 940201).Einstellungen["Störgründe"]);
            Assert.Contains(alle, x => x.ID == 940202);
        }

        [Fact]
        public void Mitarbeiter_sichtbare_Mitarbeiter_Direktvertraege_GP21_und_Einstellungen()
        {
            NeuerMitarbeiter(950001, "u950");
            NeuerMitarbeiter(950002);
            NeuerMitarbeiter(950003);
            // The business e-mail comes from this communication row, as GetEMail shows below.
            Neu("MAKommunikation", "Mitarbeiter", 950002, "Art", "E-Mail geschäftlich", "Nummer", "m2@firma.de");
            // 950002 reports to 950001 for a period that spans today.
            Neu("Mitarbeiterstrukt", "Mitarbeiter", 950002, "Vorgesetzter", 950001, "Beginn", Vorher, "Ende", Nachher);
            Neu("Sparten", "Nummer", "950", "Gruppe", "DBS-Sach");
            // Group DBS-Sach holds only line "950", as the Sparten row above sets it.
            Neu("Direktvertraege", "Gesellschaften", 950501, "Mitarbeiter", 950002, "Beginn", Vorher, "Ende", Nachher, "SP", 0, "Spartengruppe", "DBS-Sach");
            Neu("Direktvertraege", "Gesellschaften", 950502, "Mitarbeiter", 950002, "Beginn", Vorher, "Ende", Nachher, "SP", 0, "Spartengruppe", "Alle");
            // a group with no lines of business in Sparten
            Neu("Direktvertraege", "Gesellschaften", 950503, "Mitarbeiter", 950003, "Beginn", Vorher, "Ende", Nachher, "SP", 0, "Spartengruppe", "DBS-ohne");
            NeuerKunde(950101, 950002);
            Neu("Gespraechsprotokoll", "ID", 950201, "Kunden", 950101, "Datum", DateTime.Today.AddMonths(-1), "GespraechsArt", 2);
            // 21 months old (dated today's day) still counts, as in the release checks; 22 months old does not
            Neu("Gespraechsprotokoll", "ID", 950202, "Kunden", 950101, "Datum", DateTime.Today.AddMonths(-21), "GespraechsArt", 2);
            Neu("Gespraechsprotokoll", "ID", 950203, "Kunden", 950101, "Datum", DateTime.Today.AddMonths(-22), "GespraechsArt", 2);
            Neu("UserSettings", "Usernamen", 950001, "Setting", "eml", "Value", "True");
            Neu("UserSettings", "Usernamen", 950002, "Setting", "eml", "Value", "1");
            Neu("UserSettings", "Usernamen", 950003, "Setting", "eml", "Value", DBNull.Value);

            // NeuerMitarbeiter builds the name as "Vorname" + ID and "Name" + ID.
            Assert.Equal(("Vorname950002 Name950002", "m2@firma.de"), (MitarbeiterHelper.GetVollerName(950002), MitarbeiterHelper.GetEMail(950002)));
            Assert.Equal(new[] { 950002m, 950003m }, Mitarbeiter.Load(950003, 950002).Select(x => x.MitarbeiterID).OrderBy(x => x));
            // User "u950" is employee 950001. The result holds the subordinate 950002 but not
            // 950001 itself.
            Assert.Equal(new[] { 950002m }, MitarbeiterHelper.GetMitarbeiter("u950", 0).Select(x => x.MitarbeiterID));

            var m = MitarbeiterHelper.GetMitarbeiter(950002);
            // The contract with 950501 covers only line "950", while the one with 950502 in group
            // "Alle" also covers "010".
            Assert.Equal(new[] { true, false, true }, new[] { m.HatDirektvertrag(950501, "950"), m.HatDirektvertrag(950501, "010"), m.HatDirektvertrag(950502, "010") });
            // Sorted by company, the contracts list their lines as "950" and as "*" for the group
            // "Alle".
            Assert.Equal(new[] { "950", "*" }, Mitarbeiter.LadeDirektvertraege().Where(d => d.MitarbeiterId == 950002).OrderBy(d => d.GesellschaftsId)
                .Select(d => string.Join(",", d.Sparten)));
            // A group with no lines gives an empty list, not "*".
            Assert.Empty(Mitarbeiter.LadeDirektvertraege().Single(d => d.MitarbeiterId == 950003).Sparten);

            // By default, records up to 21 months old count: 950201 (1 month) and 950202 (21
            // months) are in, and 950203 (22 months) is out. 950003 has none.
            Assert.Equal(new[] { 950201m, 950202m }, Mitarbeiter.GetGPX(new List<decimal> { 950002, 950003 }).Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r["Gespraechsprotokoll"])));
            // With the status list "Aktiv", the employee with the default status is excluded and
            // nothing is left.
            Assert.Empty(Mitarbeiter.GetGPX(new List<decimal> { 950002 }, 21, "Aktiv").Rows);
            // a status with a blank in it is left out too
            NeuerMitarbeiter(950005, status: "Nicht aktiv");
            NeuerKunde(950105, 950005);
            Neu("Gespraechsprotokoll", "ID", 950205, "Kunden", 950105, "Datum", DateTime.Today, "GespraechsArt", 2);
            // The second entry of the list, after ", ", matches "Nicht aktiv" as a whole and
            // excludes that employee.
            Assert.Empty(Mitarbeiter.GetGPX(new List<decimal> { 950005 }, 21, "Passiv, Nicht aktiv").Rows);

            // "True" and "1" both read as true. DBNull and employee 950004, who has no settings
            // row, read as false.
            Assert.Equal(new[] { true, true, false, false }, new[] { UserSettings.Get(950001).Eml, UserSettings.Get(950002).Eml, UserSettings.Get(950003).Eml, UserSettings.Get(950004).Eml });
        }

        [Fact]
        public void Mitarbeiter_in_der_Naehe_des_Kunden()
        {
            // 97002 is half a degree east of 97001 and 97003 one degree north. At latitude 50
            // these are about 36 km and 111 km, the distances asserted below.
            Neu("Postleitzahlen", "Postleitzahl", "97001", "Breitengrad", 50.0, "Laengengrad", 10.0);
            Neu("Postleitzahlen", "Postleitzahl", "97002", "Breitengrad", 50.0, "Laengengrad", 10.5);
            Neu("Postleitzahlen", "Postleitzahl", "97003", "Breitengrad", 51.0, "Laengengrad", 10.0);
            // The two employees who take part are placed at 97002 and 97003, 36 km and 111 km from
            // the customer.
            NeuerMitarbeiter(970011, plz: "97002");
            NeuerMitarbeiter(970012, plz: "97003");
            NeuerMitarbeiter(970013, status: "Passiv", plz: "97001");
            NeuerKunde(970101, 970011, plz: "97001");
            Neu("Sparten", "Nummer", "971", "Gruppe", "DBS-971");
            Neu("Direktvertraege", "Gesellschaften", 970501, "Mitarbeiter", 970012, "Beginn", Vorher, "Ende", Nachher, "SP", 0, "Spartengruppe", "DBS-971");
            // The search is anchored to customer 970101, whose postcode is 97001.
            var suche = new SuchMitarbeiter { KundenID = 970101 };

            // km as the crow flies between the postcodes; the passive employee is left out
            Assert.Equal(new[] { (970011m, 36), (970012m, 111) }, MitarbeiterHelper.SucheMitarbeiterNN(suche, 5).Select(t => (t.Item1.MitarbeiterID, t.Item2)));
            // points: 100 less the km, plus 20 for a direct contract in the line of business
            Assert.Equal(new[] { (970011m, 64) }, MitarbeiterHelper.SucheMitarbeiterRadius(suche, 10).Select(t => (t.Item1.MitarbeiterID, t.Item2)));
            suche.Sparten_ID = 971;
            // 970012 is 111 km away and gets no distance points, since 100 less 111 goes no lower
            // than 0. It gets only the 20 for the direct contract. Without Sparten_ID it scored
            // nothing and was left out.
            Assert.Equal(new[] { (970011m, 64), (970012m, 20) }, MitarbeiterHelper.SucheMitarbeiterRadius(suche, 10).Select(t => (t.Item1.MitarbeiterID, t.Item2)));
        }
    }
}
