/*
 * Integration tests run the billing class against a real database. Each test first inserts its
 * contracts and releases through Abrechnungsdaten. It then calls MandantAbrechnen without the
 * final flag, which only computes a preview, or with true, which saves. Finally it checks the
 * returned result and the written rows through Wert and Anzahl. All tests share the master data
 * and the database, so each one uses its own contract, release and run numbers.
 */
using System;
using System.Linq;
using Allgemein.Verbindung;
using NORDEREN.DB;
using Alnolin.Abrechnung.Business;
using Tests.DBSpecial;
using Xunit;
using static Tests.Abrechnung.Abrechnungsdaten;

namespace Tests.Abrechnung
{
    public class AbrechnungTests
    {
        /// <summary>
        /// Counts the rows of tabelle whose spalte equals id. The table and column go into the SQL
        /// text as given; only the id is passed as a parameter.
        /// </summary>
        static int Anzahl(string tabelle, string spalte, decimal id)
            => Convert.ToInt32(Wert($"SELECT COUNT(*) FROM {tabelle} WHERE {spalte}=@ID", "@ID", id));

        [Fact]
        public void MandantAbrechnen_bucht_Teams_Override_und_Eingang_und_laesst_sich_stornieren()
        {
            NeuerVertrag(800101);
            NeueFreigabe(800201, 800101, 801);
            var datum = DateTime.Today;
            using (var c = ConnectionManager.GetConnection())
            {
                // Without the final flag the run is only computed. The result holds the bookings
                // and messages, but no Provision row is written, as the count further down checks.
                var probe = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 801, datum);
                Assert.Empty(probe.Fehler);
                var a = probe.Ausgaenge.ToDictionary(b => b.MitarbeiterID);
                // Team 1's 50 is split by career level. The adviser's 60 % gives 30, and the
                // leader keeps the remaining 40 %, which is 20, as team difference. Net is 90 % of
                // gross for both: 27 and 18.
                Assert.Equal((30m, 27m, Beteiligungsarten.E), (a[AV1].Bruttoprovision, a[AV1].Nettoprovision, a[AV1].Beteiligungsart));
                Assert.Equal((20m, 18m, Beteiligungsarten.T), (a[Leiter].Bruttoprovision, a[Leiter].Nettoprovision, a[Leiter].Beteiligungsart));
                // The override of 10 goes to the tenant's main account; together with team 1's 50
                // it makes up the release's 60.
                Assert.Equal((10m, Beteiligungsarten.O), (a[Hauptkonto].Bruttoprovision, a[Hauptkonto].Beteiligungsart));
                Assert.Equal(60m, probe.Eingaenge.Single().Betrag);
                Assert.Contains("Der Eingang wird nun verteilt", probe.GetMeldungen());
                Assert.Equal(0, Anzahl("Provision", "Provisionseingang", 800201));

                // The same run with true saves its result: three Provision rows (adviser, leader
                // and main account), the income row, the billing date, the finished run and the
                // contract's move to Vertrag.
                Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 801, datum, true);
                Assert.Equal(3, Anzahl("Provision", "Provisionseingang", 800201));
                Assert.Equal(60m, Wert("SELECT Betrag FROM GEProvision WHERE Provisionseingang=800201"));
                Assert.Equal(27m, Wert("SELECT Netto FROM Provision WHERE Provisionseingang=800201 AND Art='E'"));
                Assert.Equal(datum, Wert("SELECT Abrechdatum FROM Provisionseingang WHERE ID=800201"));
                Assert.Equal("Beendet", Wert("SELECT Status FROM Provisionsabrechnung WHERE Mandanten=@M AND Nummer=801", "@M", Mandant));
                Assert.Equal("Vertrag", Wert("SELECT Status FROM Vertragsstatus WHERE Vertraege=800101 AND GueltigBis > @D", "@D", datum));

                // Cancelling returns no messages and undoes each of these results: the rows are
                // deleted, the billing date is cleared, the contract goes back to Antrag and the
                // run row is removed.
                Assert.Empty(Alnolin.Abrechnung.Business.Abrechnung.AbrechnungStornieren(c, Mandant, 801, datum));
                Assert.Equal(0, Anzahl("Provision", "Provisionseingang", 800201) + Anzahl("GEProvision", "Provisionseingang", 800201));
                Assert.Equal(DBNull.Value, Wert("SELECT Abrechdatum FROM Provisionseingang WHERE ID=800201"));
                Assert.Equal("Antrag", Wert("SELECT Status FROM Vertragsstatus WHERE Vertraege=800101 AND GueltigBis > @D", "@D", datum));
                Assert.Equal(0, Convert.ToInt32(Wert("SELECT COUNT(*) FROM Provisionsabrechnung WHERE Mandanten=@M AND Nummer=801", "@M", Mandant)));

                // billed by another client (no contract of its own in the run): the contract client's main account, on the billing client's structure and rates
                const decimal fremd = 800002;
                Zeilen.Neu("Mandanten", "ID", fremd, "Name", "Fremd", "Nummer", "8002");
                Zeilen.Neu("Mitarbeitermandant", "Mitarbeiter", Hauptkonto, "Mandant", fremd, "Eintritt", Beginn, "Austritt", Ewig);
                Zeilen.Neu("Karriereplan", "ID", 800003m, "Mandanten", Mandant);
                Zeilen.Neu("Mitarbeiterstufe", "Mitarbeiter", Hauptkonto, "Karriereplan", 800003m, "Beginn", new DateTime(2020, 1, 1), "Ende", Ewig);
                Zeilen.Neu("Prozente", "Prozent", 100m, "BPProzent", 100m, "Stornoreserve", 1m, "Stufe", 800003m, "GueltigAb", Beginn, "GueltigBis", Ewig, "Mandanten", fremd, "Pauschal", 0m);
                NeuerVertrag(800105);
                // The main account's level in this setup begins after the default application
                // date, so the contract's date is moved past that start.
                Wert("UPDATE Vertraege SET Antragsdatum=@D WHERE ID=800105", "@D", new DateTime(2021, 1, 1));
                NeueFreigabe(800208, 800105, 806);
                // Moving the release to the other client puts it into that client's run 806.
                Wert("UPDATE Provisionseingang SET Mandanten=@M WHERE ID=800208", "@M", fremd);
                var fremdlauf = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", fremd, 806, datum);
                Assert.Empty(fremdlauf.Fehler);
                // The 45 is team 1's 50 at the 100 % rate, less 10 %. The booking carries the
                // billing client's ID, not the contract's.
                Assert.Equal((Hauptkonto, 45m, fremd), fremdlauf.Ausgaenge.Where(b => b.Beteiligungsart == Beteiligungsarten.E).Select(b => (b.MitarbeiterID, b.Nettoprovision, b.MandantenID)).Single());

                // the introducer (the team leader) of team 2's adviser gets team 2's share of the units: 30 broker percent, 3 of 10
                Zeilen.NeuerMitarbeiter(800012);
                Zeilen.Neu("Mitarbeitermandant", "Mitarbeiter", 800012m, "Mandant", Mandant, "Eintritt", Antragsdatum, "Austritt", Ewig);
                Zeilen.Neu("Mitarbeiterstufe", "Mitarbeiter", 800012m, "Karriereplan", 800002m, "Beginn", Antragsdatum, "Ende", Ewig);
                Zeilen.Neu("Zufuehrer", "ZufuehrerID", Leiter, "Mitarbeiter", 800012m, "BezogenerID", 800012m, "Prozent", 10m, "Beginn", Antragsdatum, "Ende", Ewig);
                NeuerVertrag(800106);
                // Employee 800012 becomes the team-2 adviser with 30 broker percent, so 3 of the
                // contract's 10 units go to team 2.
                Wert("UPDATE Vertraege SET Mitarbeiter2=800012, Vermittlerprozente=30 WHERE ID=800106");
                NeueFreigabe(800209, 800106, 807);
                Wert("UPDATE Provisionseingang SET Team1=35, Team2=15 WHERE ID=800209");
                var zufuehrer = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 807, datum).Ausgaenge.Where(b => b.Beteiligungsart == Beteiligungsarten.Z);
                // The introducer's 10 % of team 2's 15 is 1.5. The leader is credited that amount
                // and 800012 is debited it, each on the 3 units.
                Assert.Equal(new[] { (Leiter, 1.5m, 3m), (800012m, -1.5m, 3m) }, zufuehrer.Select(b => (b.MitarbeiterID, b.Bruttoprovision, b.Einheiten)));
            }
        }

        [Fact]
        public void MandantAbrechnen_speichert_nur_fehlerfreie_Freigaben_und_laeuft_nicht_doppelt()
        {
            NeuerVertrag(800103);
            NeueFreigabe(800204, 800103, 804);
            // No formula exists for this release type, so the release must end up in Fehler
            // without stopping the rest of the run.
            NeueFreigabe(800205, 800103, 804, "XYZ");
            // a service commission in lower case goes to the customer's adviser
            NeueFreigabe(800207, 800103, 804, "sp");
            // the main account, without a career level, on both teams: two errors of one release
            NeuerVertrag(800104);
            Wert("UPDATE Vertraege SET Mitarbeiter=@H, Mitarbeiter2=@H WHERE ID=800104", "@H", Hauptkonto);
            NeueFreigabe(800206, 800104, 804);
            Wert("UPDATE Provisionseingang SET Team2=10 WHERE ID=800206");
            using (var c = ConnectionManager.GetConnection())
            {
                // One saving run covers four releases: the two failing ones are reported and the
                // other two are booked.
                var lauf = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 804, DateTime.Today, true);
                // Fehler is keyed by release, and each value's Item3 holds the message text.
                Assert.Equal(new[] { 800205m, 800206m }, lauf.Fehler.Keys.Select(f => f.ID.Value).OrderBy(id => id));
                Assert.Contains("Mitarbeiterstufe", lauf.Fehler.Single(f => f.Key.ID == 800206).Value.Item3);
                var fehler = lauf.Fehler.Single(f => f.Key.ID == 800205);
                Assert.Contains("keine Provisionsformel", fehler.Value.Item3);
                // The failing release still has its entry in Vertraege, but with no bookings.
                Assert.Empty(lauf.Vertraege.Single(va => va.freigabe == fehler.Key).Buchungen);
                // 800204 is booked in full although other releases of the same run fail.
                Assert.Equal(3, Anzahl("Provision", "Provisionseingang", 800204));
                Assert.Equal(Provisionsrollen.Betreuer, lauf.Ausgaenge.First(a => a.FreigabeID == 800207).Rolle);
                // A failed release gets no billing date.
                Assert.Equal(DBNull.Value, Wert("SELECT Abrechdatum FROM Provisionseingang WHERE ID=800205"));

                Zeilen.Neu("Provisionsabrechnung", "Nummer", 805m, "Datum", DateTime.Today, "Mandanten", Mandant, "Status", "Aktiv");
                // A run number already present for the tenant makes the saving run throw
                // ApplicationException instead of billing a second time.
                Assert.Throws<ApplicationException>(() => Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 805, DateTime.Today, true));
            }
        }

        [Fact]
        public void Umsatzsteuer_auf_Buchungen_und_ihren_Stornos()
        {
            NeuerVertrag(800102, produkt: Produkt2);
            NeueFreigabe(800202, 800102, 802);
            NeueFreigabe(800203, 800102, 803, "svn", 800202, 85m);
            var datum = DateTime.Today;
            using (var c = ConnectionManager.GetConnection())
            {
                // Joins the VAT values of one release's rows in ascending order. The decimals are
                // formatted in the current culture, so the expected strings assume a decimal
                // comma.
                string ust(string tabelle, decimal freigabe, string wo = "1=1") => string.Join(" ", c.Fill($"SELECT Umsatzsteuer FROM {tabelle} " +
                    $"WHERE Provisionseingang=@F AND {wo} ORDER BY Umsatzsteuer", "@F", freigabe).Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
                // the VAT flags were loaded before the tenant existed: its first run looks them up again
                Alnolin.Abrechnung.Business.Abrechnung.UStAnwenden = new System.Collections.Generic.Dictionary<decimal, bool>();
                Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, "Tester", Mandant, 802, datum, true);
                // 11.40 is 19 % of the release's 60.
                Assert.Equal("11,40", ust("GEProvision", 800202));
                // the team leader is a small business: no VAT on his share
                Assert.Equal("0,00 1,90 5,70", ust("Provision", 800202));

                // the cancellation ("svn" in lower case) of 85 % by a run without user name books the old amounts back, VAT included, rounded to cents (-25.50 * 19 % = -4.845)
                var storno = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, null, Mandant, 803, datum, true);
                Assert.Empty(storno.Fehler);
                // 85 % of 60 is 51, booked as a negative amount; 19 % of it gives -9.69.
                Assert.Equal(-51m, Wert("SELECT Betrag FROM GEProvision WHERE Provisionseingang=800203"));
                Assert.Equal("-9,69", ust("GEProvision", 800203));
                // -4.85 shows the midpoint being rounded away from zero; banker's rounding would
                // give -4.84.
                Assert.Equal("-4,85", ust("Provision", 800203, "Mitarbeiter=" + AV1));
                // After the cancellation run the contract's current status is Storniert.
                Assert.Equal("Storniert", Wert("SELECT Status FROM Vertragsstatus WHERE Vertraege=800102 AND GueltigBis > @D", "@D", datum));
            }
        }
    }
}
