/*
 * The tests load contracts and the billing data around them: the DataManager's formula, structure
 * and level lookups, target postings saved and then deleted, one release calculated, saved and
 * loaded, and the eligibility check over several contracts. Each test creates its contracts
 * through NeuerVertrag with fixed IDs and the shared Abrechnungsdaten, then reads tables back with
 * Wert.
 */
using System;
using System.Linq;
using Allgemein.Verbindung;
using Alnolin.Abrechnung.Business;
using Xunit;
using static Tests.Abrechnung.Abrechnungsdaten;

namespace Tests.Abrechnung
{
    public class VertragTests
    {
        /// <summary>
        /// This creates the contract row and loads it back, so each test starts from the stored
        /// state; status, customer and product default to the shared test data.
        /// </summary>
        static Vertrag Laden(decimal id, string status = "Antrag", decimal kunde = Kunde, decimal produkt = Produkt)
        {
            NeuerVertrag(id, status, kunde, produkt);
            return Vertrag.LadeVertraege(id).Single();
        }

        [Fact]
        public void LadeVertraege_bringt_Vertrag_und_Abrechnungsdaten()
        {
            var v = Laden(800111);
            Assert.Equal((AV1, AV1, Produkt, "Leben", "Antrag", Kunde, Hauptkonto), (v.AV1, v.Betreuer, v.Produkt, v.Spartengruppe, v.Statusgruppe, v.Kunde, v.Hauptkonto));
            var dm = new DataManager(800111m);
            // Formulas are looked up by tenant, product, commission type and date; lowercase "eap"
            // still finds formula 800001.
            Assert.Equal(800001m, dm.Formeln[Mandant, Produkt, "eap", Antragsdatum].ID);
            // AV1's structure chain lists AV1 itself first, then Leiter.
            Assert.Equal(new[] { AV1, Leiter }, dm.Strukturen[Mandant, AV1, Antragsdatum].Select(s => s.Vorgesetzter));
            // A supervisor who left and came back has two memberships, but is one direct supervisor
            foreach (var (m, eintritt, austritt) in new[] { (800013m, Beginn, Ewig), (800014m, new DateTime(2010, 1, 1), new DateTime(2012, 12, 31)), (800014m, Antragsdatum, Ewig) })
                Tests.DBSpecial.Zeilen.Neu("Mitarbeitermandant", "Mitarbeiter", m, "Mandant", Mandant, "Eintritt", eintritt, "Austritt", austritt);
            Tests.DBSpecial.Zeilen.Neu("Mitarbeiterstrukt", "Mitarbeiter", 800013m, "Vorgesetzter", 800014m, "Mandant", Mandant, "Beginn", new DateTime(2010, 1, 1), "Ende", Ewig, "Direkt", true);
            foreach (var m in new[] { 800013m, 800014m }) Tests.DBSpecial.Zeilen.NeuerMitarbeiter(m);
            // The manager is built for just this tenant and employee 800013. The chain at Beginn
            // is 800013 then 800014, without a second entry for 800014's two memberships.
            var kette = new StrukturManager(dm, new[] { Mandant }, new[] { 800013m })[Mandant, 800013m, Beginn];
            Assert.Equal(new[] { 800013m, 800014m }, kette.Select(s => s.Vorgesetzter));
            Assert.True(kette[1].MMZeitraum.Contains(Beginn));
            Assert.Equal(800002, dm.Stufen[Mandant, Leiter, Antragsdatum].Stufe);
            // no client and no employee IDs: all rows are loaded
            Assert.Contains(Mandant, ProzenteManager.ProzenteLaden().Keys);
            // Empty tenant and employee arrays still find both chain entries for AV1, the same
            // count as the DataManager's own lookup.
            Assert.Equal(2, new StrukturManager(dm, new decimal[0], new decimal[0])[Mandant, AV1, Antragsdatum].Count);
            Assert.Equal(800002, new StufenManager(dm, new decimal[0], new decimal[0])[Mandant, Leiter, Antragsdatum].Stufe);
            Assert.True(dm.Mitarbeiter.IsKleinunternehmer(Leiter, DateTime.Today));
        }

        [Fact]
        public void StelleSoll_speichert_Sollstellungen_die_sich_loeschen_lassen()
        {
            var v = Laden(800114);
            // Eingaenge and Ausgaenge hold entries of a base type, so each is cast before it is
            // saved.
            var soll = v.StelleSoll(Antragsdatum);
            foreach (var e in soll.Eingaenge) v.EinnahmeSpeichern((Eingangsbuchung)e, "Tester", true);
            foreach (var a in soll.Ausgaenge) v.AusgabeSpeichern((Ausgangsbuchung)a, "Tester", true);
            // The unsettled rows (Abrechdatum NULL) are one GEProvision row of 60 and three
            // Provision rows.
            Assert.Equal(60m, Wert("SELECT Betrag FROM GEProvision WHERE Vertrag=800114 AND Abrechdatum IS NULL"));
            Assert.Equal(3, Convert.ToInt32(Wert("SELECT COUNT(*) FROM Provision WHERE Vertrag=800114 AND Abrechdatum IS NULL")));

            v.SollstellungenLoeschen();
            // Both counts cover every row of the contract, so nothing may remain in either table.
            Assert.Equal(0, Convert.ToInt32(Wert("SELECT COUNT(*) FROM Provision WHERE Vertrag=800114")) + Convert.ToInt32(Wert("SELECT COUNT(*) FROM GEProvision WHERE Vertrag=800114")));
        }

        [Fact]
        public void Freigabe_berechnen_speichern_und_laden()
        {
            NeuerVertrag(800113);
            var f = new Freigabe { VertragsID = 800113, Provisionsart = "EAP", Abrechnungsmandant = Mandant, Freigabedatum = DateTime.Today, Faelligkeit = DateTime.Today, Abrechnungsnummer = 813, Einheiten = 10 };
            f.SetzeVergleichsdatum(Antragsdatum);
            // a release of the service commission (in any case) is compared at its billing date, else now
            var sp = new Freigabe { Provisionsart = "sp" };
            // For sp the date passed in is not used and today becomes the comparison date, unlike
            // the EAP release f above.
            sp.SetzeVergleichsdatum(Antragsdatum);
            Assert.Equal(DateTime.Today, sp.Vergleichsdatum.Date);
            f.ReCalc();
            // ReCalc with 10 units gives Soll and Ist 60, Team1 50 and Team2 0. The Override of 10
            // equals 60 − 50.
            Assert.Equal((60m, 60m, 50m, 0m, 10m), (f.SollBetrag, f.IstBetrag, f.Team1Betrag, f.Team2Betrag, f.Override));
            f.Username = "Tester";
            // Save assigns f.ID, which the loaded row must match; Laden finds it by tenant and
            // billing number 813.
            Freigabe.Save(new[] { f });
            using (var c = ConnectionManager.GetConnection())
            {
                var geladen = Freigabe.Laden(c, Mandant, 813).Single();
                Assert.Equal((f.ID, 60m, 50m, 10m, "Tester"), (geladen.ID, geladen.SollBetrag, geladen.Team1Betrag, geladen.Override, geladen.Username));
            }
        }

        [Fact]
        public void CheckProvAll_meldet_Stoerungen_Einschraenkungen_und_ungepruefte_Vertraege()
        {
            NeuerVertrag(800121, "Vertrag");
            NeuerVertrag(800122, "Antrag", Kunde2);
            NeuerVertrag(800123, "Vertrag", produkt: Produkt2);
            var alle = Vertrag.CheckProvAll("SP", 800121, 800122);
            // 800121 is eligible for SP.
            Assert.True(alle.VertragsProbleme[800121].Provisionsfaehig);
            // 800122 (status Antrag, Kunde2) reports six check kinds in exactly this order.
            Assert.Equal("GP GPDok GPSig UnterlagenPrivat Statusgruppe Status", string.Join(" ", alle.VertragsProbleme[800122].Meldungen.Select(m => m.Pruefungsart)));
            // The lowercase commission type "sp" gives the same refusal.
            Assert.False(Vertrag.CheckProvAll("sp", 800122).VertragsProbleme[800122].Provisionsfaehig);
            // product 2 has no SP formula, so its lead time is unknown: the contract is reported, not checked
            var ungeprueft = Vertrag.CheckProvAll("SP", 800123);
            Assert.Empty(ungeprueft.VertragsProbleme);
            Assert.Contains("A800123", ungeprueft.TechnischeFehler.Single().Text);
            // one contract checked on its own: a contract the check leaves out is not eligible
            Assert.True(Vertrag.LadeVertraege(800121).Single().CheckProv("SP").Provisionsfaehig);
            Assert.False(Vertrag.LadeVertraege(800123).Single().CheckProv("SP").Provisionsfaehig);
        }
    }
}
