/*
 * The tests cover the application lock that lets only one billing run hold at a time, the index of
 * open releases per contract with the check for overdue follow-up work, and account templates
 * stored to a file, loaded back and expanded into account numbers. The lock test opens two
 * connections and uses SQL Server's sp_getapplock and sp_releaseapplock with session ownership, so
 * each connection behaves like a separate process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allgemein.Verbindung;
using Alnolin.Abrechnung.Buchungen;
using Alnolin.Abrechnung.Business;
using NORDEREN.DB;
using Xunit;
using static Tests.Abrechnung.Abrechnungsdaten;
using static Tests.DBSpecial.Zeilen;

namespace Tests.Abrechnung
{
    public class IndexUndKontenTests
    {
        [Fact]
        public void TryEnter_laesst_nur_eine_Abrechnung_zugleich_laufen()
        {
            // In this format template, {0} picks sp_getapplock or sp_releaseapplock and {1} adds
            // extra arguments. The script returns the procedure's result code, where 0 means
            // granted at once; LockTimeout 0 means no waiting.
            const string sperre = "DECLARE @r int; EXEC @r=sys.sp_{0} @Resource=@Ressource, @LockOwner='Session'{1}; SELECT @r";
            using (var c1 = ConnectionManager.GetConnection())
            using (var c2 = ConnectionManager.GetConnection())
            {
                // another process holds the lock
                Assert.Equal(0, Convert.ToInt32(c2.Execute(string.Format(sperre, "getapplock", ", @LockMode='Exclusive', @LockTimeout=0"), "@Ressource", "Abrechnung.Service:Datenverarbeitung")));
                // While c2 holds the resource, TryEnter returns null rather than blocking.
                Assert.Null(AbrechnungsAusfuehrung.TryEnter(c1));
                c2.Execute(string.Format(sperre, "releaseapplock", ""), "@Ressource", "Abrechnung.Service:Datenverarbeitung");

                // Disposing the returned object releases the lock, which is why TryEnter on c2
                // succeeds once this block ends.
                using (var erste = AbrechnungsAusfuehrung.TryEnter(c1))
                {
                    Assert.NotNull(erste);
                    Assert.Null(AbrechnungsAusfuehrung.TryEnter(c2));
                }
                using (var zweite = AbrechnungsAusfuehrung.TryEnter(c2))
                    Assert.NotNull(zweite);
            }
        }

        [Fact]
        public void VertragsIndex_kennt_offene_Freigaben_und_ServiceauftragCheck_ueberfaellige_Nacharbeiten()
        {
            NeuerVertrag(800141);
            NeueFreigabe(800241, 800141, 841);
            var index = new VertragsIndex();
            using (var c = ConnectionManager.GetConnection())
                index.Load(c);
            // The lookup by contract and commission type ignores case, so "eap" finds the EAP
            // release. Another type or an unknown contract yields false.
            Assert.True(index[800141, "eap"]);
            Assert.False(index[800141, "SP"]);
            Assert.False(index[800142, "EAP"]);

            Neu("Nacharbeiten", "ID", 800141m, "Vertraege", 800141m, "Grund", "Test", "Datum", DateTime.Today.AddDays(-20), "ErledigTermin", DateTime.Today.AddDays(-8));
            Neu("Nacharbeiten", "ID", 800142m, "Vertraege", 800142m, "Grund", "Test", "Datum", DateTime.Today.AddDays(-20), "ErledigTermin", DateTime.Today.AddDays(-3));
            // A follow-up due 8 days ago counts as overdue and one due 3 days ago does not, so
            // only 800141 of the two is returned.
            Assert.Equal(new[] { 800141m }, new ServiceauftragCheck(800141, 800142).Ueberfaellige());
            Assert.False(new ServiceauftragCheck(800142).Ueberfaellig());
        }

        [Fact]
        public void Kontovorlagen_speichern_laden_und_Konten_bilden()
        {
            // This local helper builds one template of the given kind and text.
            Kontovorlage vorlage(Kontovorlage.Arten art, string text) => new Kontovorlage { Art = art, Vorlage = text };
            var datei = Path.GetTempFileName();
            try
            {
                // Templates use {Name#n} placeholders, which zero-pad the value to n digits.
                HICProvKonto.Store(datei, new List<Konto> { new HICProvKonto { Kategorie = HICKategorien.Versicherung, USt = true,
                    Soll = new[] { vorlage(Kontovorlage.Arten.Netto, "4{Mandant#3}{Mitarbeiter#5}"), vorlage(Kontovorlage.Arten.Brutto, "4000") },
                    Haben = new[] { vorlage(Kontovorlage.Arten.Netto, "7{Mitarbeiter}") } } });
                var konto = HICProvKonto.Load(datei).Single();
                Assert.Equal((HICKategorien.Versicherung, true), (konto.Kategorie, konto.USt));
                // The two-argument indexer with false returns the Brutto template, which the
                // one-argument indexer does not.
                Assert.Equal("4000", konto[Kontovorlage.Arten.Brutto, false].Vorlage);
                Assert.Null(konto[Kontovorlage.Arten.Brutto]);
                // With Mandant 1 and Mitarbeiter 42, "4{Mandant#3}{Mitarbeiter#5}" becomes 4 + 001
                // + 00042 = 400100042. "7{Mitarbeiter}" has no width and becomes 742.
                var netto = konto.NettoKonten(new Dictionary<string, string> { { "Mandant", "1" }, { "Mitarbeiter", "42" } });
                Assert.Equal(("400100042", "742"), (netto.Soll, netto.Haben));

                // Storing again to the same file leaves only the new account on load, even with
                // empty Soll and Haben arrays.
                HICGEKonto.Store(datei, new List<Konto> { new HICGEKonto { Kategorie = HICKategorien.Fonds, Soll = new Kontovorlage[0], Haben = new Kontovorlage[0] } });
                Assert.Equal(HICKategorien.Fonds, HICGEKonto.Load(datei).Single().Kategorie);
            }
            finally { File.Delete(datei); }
        }
    }
}
