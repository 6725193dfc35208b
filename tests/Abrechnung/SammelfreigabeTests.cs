/*
 * The tests cover bulk releases. The Anlegen helper inserts a Provisionssammelfreigaben row whose
 * query selects the tenant's contracts in an ID range, and Sammelfreigabe.Create builds the type
 * matching its Art. AllesFreigeben with false only fills VorgeseheneInserts and the protocol. A
 * later call without it writes the released Team1 amounts to Provisionseingang, which Freigegeben
 * sums. Protokoll flattens the messages into one string for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Allgemein.Verbindung;
using Alnolin.Abrechnung.Business;
using Xunit;
using static Tests.Abrechnung.Abrechnungsdaten;
using static Tests.DBSpecial.Zeilen;

namespace Tests.Abrechnung
{
    public class SammelfreigabeTests
    {
        /// <summary>A bulk release definition over the contracts von..bis of the tenant, loaded through Create.</summary>
        static Sammelfreigabe Anlegen(System.Data.Common.DbConnection c, byte art, string provisionsart, decimal von, decimal bis)
        {
            // The range is inlined into the query text, while @MandantenID stays a parameter bound
            // when the release runs.
            var id = (int)Neu("Provisionssammelfreigaben", "Mandanten", Mandant, "Titel", provisionsart + " Test", "Art", art, "Provisionsart", provisionsart,
                "Abfrage", $"SELECT ID AS VertragsID FROM Vertraege WHERE Mandanten=@MandantenID AND ID BETWEEN {von} AND {bis}");
            // getSammelfreigaben maps row IDs to titles, confirming the new row is visible on this
            // connection before Create loads it.
            Assert.Equal(provisionsart + " Test", Sammelfreigabe.getSammelfreigaben(Mandant, c)[id]);
            return Sammelfreigabe.Create(id, Mandant, c);
        }

        static string Protokoll(Sammelfreigabe s) => string.Join(" | ", s.Meldungen.Select(m => $"{m.ANr}: {m.stat} {m.Meldung}"));

        /// <summary>
        /// IsNull makes a contract without rows sum to 0, so the assertions can compare amounts
        /// directly.
        /// </summary>
        static decimal Freigegeben(decimal vertrag, string art)
            => Convert.ToDecimal(Wert("SELECT IsNull(SUM(Team1), 0) FROM Provisionseingang WHERE Vertraege=@V AND Art=@A", "@V", vertrag, "@A", art));

        [Fact]
        public void SP_gibt_pruefbare_Vertraege_ohne_Stoerung_frei()
        {
            NeuerVertrag(800301, "Vertrag");
            NeuerVertrag(800302, "Vertrag", Kunde2);
            NeuerVertrag(800303, "Vertrag", produkt: Produkt2);
            // the tenant's first run: without a run of its own the releases take number 1
            Wert("DELETE FROM Provisionsabrechnung WHERE Mandanten=@M", "@M", Mandant);
            using (var c = ConnectionManager.GetConnection())
            {
                var sp = Anlegen(c, 1, "SP", 800301, 800303);
                Assert.IsType<SPSammelfreigabe>(sp);
                sp.Check(c);
                // The first protocol entry is the error for the contract with Kunde2. The contract
                // with Produkt2 cannot be checked at all.
                Assert.Equal("A800302: Fehler Kein oder kein geeignetes Gesprächsprotokoll hinterlegt", Protokoll(sp).Split('|')[0].Trim());
                Assert.Contains("A800303: Fehler Vertrag konnte nicht geprüft werden", Protokoll(sp));

                sp.AllesFreigeben(c, "Tester", false);
                // Only 800301 passes, so exactly one insert is planned. Because the tenant has no
                // run in Provisionsabrechnung, its Abrechnungsnummer is 1.
                Assert.Equal((800301m, 1m, 1m, 1m), sp.VorgeseheneInserts.Select(f => (f.VertragsID, f.SollBetrag, f.Team1Betrag, f.Abrechnungsnummer)).Single());
                Assert.Contains("A800301: Ok Freigabe von 1,00 € für Betreuer M800010.", Protokoll(sp));
                // the protocol is read back from its XML, amounts written as de-DE currency ("1,00 €")
                var xml = new XmlSerializer(typeof(List<Sammelfreigabe.ProtokollEintrag>));
                var text = new StringWriter();
                xml.Serialize(text, sp.Meldungen);
                // Summing Betrag after an XML round trip shows that the amount, shown as "1,00 €"
                // in the text, survives as 1.0.
                Assert.Equal(1.0, ((List<Sammelfreigabe.ProtokollEintrag>)xml.Deserialize(new StringReader(text.ToString()))).Sum(m => m.Betrag));
                Assert.Contains("A800302: Fehler Freigabe blockiert durch: GP, GPDok, GPSig, UnterlagenPrivat", Protokoll(sp));
                // The dry run has written nothing yet.
                Assert.Equal(0m, Freigegeben(800301, "SP"));

                // Without false the planned insert is written, and the blocked contracts stay at
                // 0.
                sp.AllesFreigeben(c, "Tester");
                Assert.Equal(1m, Freigegeben(800301, "SP"));
                Assert.Equal(0m, Freigegeben(800302, "SP") + Freigegeben(800303, "SP"));
            }
        }

        /// <summary>
        /// Art 2 selects LFP and Art 3 selects Kfz. For LFP the plan has Soll 20 but Team1 10; for
        /// KFZ both are 30.
        /// </summary>
        [Theory]
        [InlineData(2, "LFP", 800311, 20, 10)]
        [InlineData(3, "KFZ", 800321, 30, 30)]
        public void LFP_und_Kfz_geben_nach_Formel_frei_und_nur_einmal(byte art, string provisionsart, decimal vertrag, decimal soll, decimal team1)
        {
            NeuerVertrag(vertrag, "Vertrag", Kunde2);
            using (var c = ConnectionManager.GetConnection())
            {
                var s = Anlegen(c, art, provisionsart, vertrag, vertrag);
                s.AllesFreigeben(c, "Tester", false);
                Assert.Equal((soll, team1), s.VorgeseheneInserts.Select(f => (f.SollBetrag, f.Team1Betrag)).Single());
                Assert.Equal(0m, Freigegeben(vertrag, provisionsart));

                s.AllesFreigeben(c, "Tester");
                Assert.Equal(team1, Freigegeben(vertrag, provisionsart));
                s.AllesFreigeben(c, "Tester", false);
                // After the real release, a further dry run reports FreigabeExistiert only for
                // LFP. For KFZ the test expects no such message.
                Assert.Equal(provisionsart == "LFP", Protokoll(s).Contains("blockiert durch: FreigabeExistiert"));
            }
        }
    }
}
