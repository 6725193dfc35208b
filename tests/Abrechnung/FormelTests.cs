/*
 * Tests load and evaluate commission formulas against rows set up by Anlegen and NeuerVertrag from
 * the shared Abrechnungsdaten. One test recomputes all stored factors through
 * Helper.CalcAlleFaktoren and reads them back. The other evaluates one formula for a contract and
 * checks how ProzenteSuche picks a percentage by commission type and date.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Allgemein.Verbindung;
using Alnolin.Abrechnung.Business;
using Xunit;
using static Tests.Abrechnung.Abrechnungsdaten;
using static Tests.DBSpecial.Zeilen;

namespace Tests.Abrechnung
{
    public class FormelTests
    {
        [Fact]
        public void CalcAlleFaktoren_schreibt_den_Faktor_jeder_geaenderten_Formel()
        {
            Anlegen();
            // Before the recalculation, the EAP formula still holds the marker text set up by
            // Anlegen, so a changed value proves CalcAlleFaktoren wrote it.
            Assert.Equal("Faktor veraltet", Provisionsformel.Laden(Produkt, Mandant, "EAP", Antragsdatum).Faktor);
            int gemeldet = 0;
            using (var c = (SqlConnection)ConnectionManager.GetConnection())
                Helper.CalcAlleFaktoren(c, (n, gesamt, prozent) => gemeldet = n);
            // StartsWith is used because the factor is stored as text with more decimals; 0.8333
            // equals 50/60, the ratio NormAusgabeFaktor yields in the other test.
            Assert.StartsWith("0.8333", Provisionsformel.Laden(Produkt, Mandant, "EAP", Antragsdatum).Faktor);
            Assert.Equal("1", Provisionsformel.Laden(Produkt, Mandant, "SP", Antragsdatum).Faktor);
            Assert.True(gemeldet >= 5);
        }

        [Fact]
        public void Provisionsformel_rechnet_mit_Vertragskonstanten_und_Prozentesuche_nimmt_die_genaueste_Regel()
        {
            Neu("Prozente", "Prozent", 70m, "BPProzent", 75m, "Stornoreserve", 1m, "Mitarbeiter", AV1, "Produkt", Produkt, "ProvArt", "BP",
                "GueltigAb", new DateTime(2010, 1, 1), "GueltigBis", Ewig, "Mandanten", Mandant, "Pauschal", 0m);
            NeuerVertrag(800131);
            var formel = Provisionsformel.Laden(Produkt, Mandant, "EAP", Antragsdatum);
            var freigabe = new Freigabe { Provisionsart = "EAP" };
            // With this contract's constants the EAP formula gives 60 incoming and 50 outgoing,
            // and NormAusgabeFaktor is their ratio, 50/60 ≈ 0.8333, compared to nine decimals.
            Assert.Equal((60.0, 50.0), (formel.CalcEingang(800131, freigabe), formel.CalcAusgang(800131, freigabe)));
            Assert.Equal(50.0 / 60, formel.NormAusgabeFaktor(), 9);
            // A date before any valid formula raises an AbrechnungsException flagged as a business
            // (fachlich) error.
            Assert.True(Assert.Throws<AbrechnungsException>(() => Provisionsformel.Laden(Produkt, Mandant, "EAP", new DateTime(2000, 1, 1))).IstFachlich);

            var v = Vertrag.LadeVertraege(800131).Single();
            // The BP rule inserted above (75) applies only to BP, so EAP gets 60 from another
            // rule; before any rule's validity the search returns null instead of throwing.
            Assert.Equal(60m, v.ProzenteSuche(AV1, Produkt, Mandant, "EAP", Antragsdatum, 800001, false).Prozent);
            Assert.Equal(75m, v.ProzenteSuche(AV1, Produkt, Mandant, "BP", Antragsdatum, 800001, false).Prozent);
            Assert.Null(v.ProzenteSuche(AV1, Produkt, Mandant, "EAP", new DateTime(2000, 1, 1), 800001, false));
        }
    }
}
