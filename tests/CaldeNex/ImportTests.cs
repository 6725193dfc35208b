/*
 * Runs commission statement files in several insurer and fund formats through the CaldeNex
 * importers, against database rows made by Bestand. Each test creates its own contracts in a
 * separate ID range, writes the statement with Datei and sets up the importer with Einstellen. It
 * then runs either the whole import or only PrepareProv or PrepareVertrag, so the prepared
 * dtImport table can be inspected. Results are checked in the Provisionseingang rows read back
 * with Eingaenge, in the importer's error count and sums, and in the files written to the protocol
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CaldeNex;
using NORDEREN.DB;
using Xunit;
using static Tests.CaldeNex.Bestand;

namespace Tests.CaldeNex
{
    /// <summary>Commission statements imported end to end: file, preparation, contract match, Provisionseingang rows and protocol.</summary>
    public class ImportTests
    {
        [Fact]
        public void Semikolon_Datei_wird_je_Vertrag_Art_und_Faelligkeit_freigegeben()
        {
            // The statement writes this policy number with spaces and once in lower case, yet all
            // three rows are expected on this contract, so matching must not depend on these
            // separators or on case.
            var v = Vertrag(710000, "PN-7100/1", "Kaiser", "Karl");
            // Rows 1 and 2 share policy, due date and an empty PROVART and are expected to merge
            // into one EAP row of 12.50 + 7.50 = 20. The 2022 row lies more than 12 months after
            // the 01.01.2020 start and is expected as SP. The unknown policy is the single error.
            var datei = Datei("Faelligkeit;Policenummer;PROVART;Netto;Name;Vorname;Beginn\r\n" +
                              "01.03.2020;PN 7100 1;;12,50;Kaiser;Karl;01.01.2020\r\n" +
                              "01.03.2020;PN 7100 1;;7,50;Kaiser;Karl;01.01.2020\r\n" +
                              "01.03.2022;pn 7100 1;;30,00;Kaiser;Karl;01.01.2020\r\n" +
                              "01.03.2020;UNBEKANNT-1;;5,00;Niemand;Nina;01.01.2020\r\n");
            // Einstellen creates the protocol folder and makes it BasisPfad, so it exists before
            // the earlier copy below is written into it.
            var imp = Einstellen(new ProfIT(datei), datei);
            // an earlier import's copy in the store: this import takes the next number
            File.WriteAllText(Path.Combine(imp.BasisPfad, "9000.csv"), "");
            Importieren(imp);

            var rows = Eingaenge(v).Rows.Cast<DataRow>().Select(r => (r.Get("Art"), r.fd("Istbetrag"), r.ft("Faelligkeit"), r.fd("Auftrag"))).OrderBy(t => t.Item1).ToList();
            // Auftrag holds the import's number negated: with 9000.csv already in the store, both
            // rows are expected to carry -9001.
            Assert.Equal(new[] { ("EAP", 20m, new DateTime(2020, 3, 1), -9001m), ("SP", 30m, new DateTime(2022, 3, 1), -9001m) }, rows);
            Assert.Equal(1, imp.GetAnzahlFehler());
            // Only booked amounts count: 20 + 30 = 50, while the 5,00 of the unmatched policy
            // stays out.
            Assert.Equal(50m, imp.SumEingang);
            var protokoll = Directory.GetFiles(Path.GetDirectoryName(datei) + "/Protokoll");
            Assert.Contains(protokoll, f => f.EndsWith("_Fehlerlog.csv"));
            // The config protocol is expected to name the rule that chose EAP for a contract at
            // most 12 months old.
            Assert.Contains("Junger Vertrag (bis 12 Monate): EAP", File.ReadAllText(protokoll.Single(f => f.EndsWith("_Config.txt"))));
        }

        /// <summary>A record of the AXA statement: 39 fields, the given ones filled.</summary>
        static string AxaSatz(string art, string police, string provart, string netto, string buchungsart, string stornoRes, string sparte = "KV")
        {
            // Null fields join as empty strings, so every record has 39 fields and 38 semicolons.
            var f = new string[39];
            (f[0], f[8], f[9], f[10], f[14], f[17], f[18], f[22], f[23], f[27], f[28], f[33]) = (art, "15.03.2020", "01.03.2020", police, sparte, provart, "10000,00", netto, buchungsart, stornoRes, "H", "Axt, Anna");
            return string.Join(";", f) + "\r\n";
        }

        [Fact]
        public void Satzartdatei_bekommt_Kopfzeile_Vorzeichen_Stornoreserve_und_umgewandelte_Policennummer()
        {
            // The stored policy has no prefix; the Konvertierung rule from Bestand strips '^AXA0*'
            // from the statement's numbers so they can meet it.
            var v = Vertrag(720000, "720001", "Axt", "Anna");
            // The first line is a header without a record. Both spellings of the prefix are
            // expected to hit contract 720001, and the four records together are expected to give
            // one EAP row of 95 with no error.
            var datei = Datei("VORSATZ AXA 2020\r\n" +
                              AxaSatz("P", "AXA00720001", "AP", "100,00", "H", "") +
                              AxaSatz("P", "axa00720001", "AP", "10,00", "S", "5,00") +
                              AxaSatz("P", "AXA00720001", "AP", "40,00", "H", "0,00", "********") +
                              AxaSatz("S", "AXA00720001", "AP", "999,00", "H", "0,00"));
            var imp = Importieren(Einstellen(new AXA(datei), datei));

            var r = Eingaenge(v).Rows.Cast<DataRow>().Single();
            // Username names this importer, and Abrechnungsnummer is the AbrNr 77 set by
            // Einstellen.
            Assert.Equal(("EAP", 95m, new DateTime(2020, 3, 1), "AXA Import Prov-Daten", 77m), (r.Get("Art"), r.fd("Istbetrag"), r.ft("Faelligkeit"), r.Get("Username"), r.fd("Abrechnungsnummer")));
            Assert.Equal(0, imp.GetAnzahlFehler());
        }

        [Fact]
        public void Kravag_stellt_die_Agentur_vor_die_auf_neun_Stellen_aufgefuellte_Policennummer()
        {
            // The agency goes before the policy padded to nine digits: agency 7 and 1234 give 7 +
            // 000001234 = 7000001234, while the ten-digit 1234567890 stays as it is and gives
            // 71234567890.
            var kurz = Vertrag(790000, "7000001234", "Kurz", "Karl");
            var lang = Vertrag(790010, "71234567890", "Lang", "Lena");
            var datei = Datei("ag;vsnr;prov_art;prov_betr;vn_name;beg_wirk_dat\r\n7;1234;1;10,00;Kurz;01.03.2020\r\n7;1234567890;1;20,00;Lang;01.03.2020\r\n");
            var imp = Einstellen(new RV_Kravag_Condor(datei), datei);
            // Only PrepareProv runs, so the check reads the matched Vertrag objects from dtImport
            // without booking anything.
            imp.PrepareProv();
            Assert.Equal(new[] { (kurz, 10m), (lang, 20m) }, imp.dtImport.Rows.Cast<DataRow>().Select(r => (((Vertrag)r["Vertrag"]).ID, r.Get<decimal>("Netto"))).OrderBy(t => t.Item1));
        }

        [Fact]
        public void Stuttgarter_liest_eine_Wertungssumme_aus_Nullen_und_Vorzeichen_als_null()
        {
            var v = Vertrag(791000, "ST-791000", "Stein", "Sara");
            // Field 14 is expected as the Wertungssumme and field 16 as the net amount; both are
            // zero-padded digits with a trailing sign.
            var f = new string[33];
            (f[0], f[3], f[4], f[12], f[13], f[14], f[16], f[17]) = ("OZ4", "ST-791000", "200101", "10", "Stein", "000000000+", "0000012,34+", "200301");
            var datei = Datei(string.Join(";", f) + "\r\n");
            var imp = Einstellen(new Stuttgarter(datei), datei);
            imp.PrepareProv();
            // '0000012,34+' is expected as 12.34, and '000000000+' as 0 rather than as a failure.
            Assert.Equal(new[] { (v, 12.34m, 0m) }, imp.dtImport.Rows.Cast<DataRow>().Select(r => (((Vertrag)r["Vertrag"]).ID, r.Get<decimal>("Netto"), r.Get<decimal>("Wertungssumme"))));
        }

        [Fact]
        public void Fondsabrechnung_erkennt_Depot_nur_mit_passendem_Fonds()
        {
            // The contract uses the Fonds product, whose WKN 847402 and ISIN DE0008474024 are set
            // in Bestand.
            var v = Vertrag(730000, "DEP-730000", "Fuchs", "Frida", Fonds);
            // Row 1 carries both identifiers and row 2 only the ISIN; both are expected on this
            // depot. Row 3 names another fund and is expected as the one error.
            var datei = Datei("Kontonummer;WKN;ISIN;Courtageart;Courtagesumme;Datum;Produkt;Kundenname;Anlagesumme;Berater\r\n" +
                              "DEP-730000;847402;DE0008474024;Bestand;12,00;01.04.2020;Fonds A;Fuchs, Frida;1000;x\r\n" +
                              "DEP-730000;;DE0008474024;Bestand;3,00;01.04.2020;Fonds A;Fuchs, Frida;1000;x\r\n" +
                              "DEP-730000;111111;DE0001111111;Bestand;4,00;01.04.2020;Fonds B;Fuchs, Frida;1000;x\r\n");
            var imp = Importieren(Einstellen(new Apella(datei), datei));

            var rows = Eingaenge(v).Rows.Cast<DataRow>().Select(r => (r.Get("Art"), r.fd("Istbetrag"))).OrderBy(t => t.Item2).ToList();
            Assert.Equal(new[] { ("EAP", 3m), ("EAP", 12m) }, rows);
            Assert.Equal(1, imp.GetAnzahlFehler());
        }

        [Fact]
        public void Netfonds_findet_Vertraege_ueber_Depot_Name_und_Fonds_oder_Depotpraefix()
        {
            // Each contract covers one way to match a Netfonds depot: the exact policy, the
            // customer's name plus the fund of the product, the depot as prefix of the policy, and
            // the depot joined with the WKN.
            var depot = Vertrag(740000, "NF-740000", "Nagel", "Nora", Fonds);
            var name = Vertrag(740010, "ANDERE-1", "Nolte", "Nils", Fonds);
            var praefix = Vertrag(740020, "NF740020-01", "Noack", "Nele", Fonds);
            // depot and WKN joined, with or without "IF", on a contract whose product names no fund
            var kombi = Vertrag(740030, "NF740030847402", "Nowak", "Nina");
            var kombiIF = Vertrag(740040, "NF740040IF847402", "Nies", "Nadja");
            using (var c = Allgemein.Verbindung.ConnectionManager.GetConnection())
                c.ExecuteNonQuery("UPDATE Vertraege SET Gesellschaften = 17227 WHERE ID = @ID", "@ID", depot);
            var kopf = "Depotnummer;Kunde Nachname;Kunde Vorname;WKN;Transaktionsdatum;Provisionsart;Bewertungsbasis;Provision(Netto) (Euro);Fondsname;ISIN;Eigen/Overhead\r\n";
            // NF749999 fits no contract and is expected as the single error; every other row is
            // expected once, with its own amount.
            var datei = Datei(kopf + "NF-740000;Nagel;Nora;847402;01.05.2020;Abschlussprovision;1.000,00;10,00;Fonds A;DE0008474024;Eigen\r\n" +
                              "NF740010;Nolte;Nils;847402;01.05.2020;Abschlussprovision;1.000,00;20,00;Fonds A;DE0008474024;Eigen\r\n" +
                              "NF740020;Noack;Nele;847402;01.05.2020;Abschlussprovision;1.000,00;30,00;Fonds A;DE0008474024;Eigen\r\n" +
                              "NF740030;Nowak;Nina;847402;01.05.2020;Abschlussprovision;1.000,00;50,00;Fonds A;DE0008474024;Eigen\r\n" +
                              "NF740040;Nies;Nadja;847402;01.05.2020;Abschlussprovision;1.000,00;60,00;Fonds A;DE0008474024;Eigen\r\n" +
                              "NF749999;Niemand;Nina;847402;01.05.2020;Abschlussprovision;1.000,00;40,00;Fonds A;DE0008474024;Eigen\r\n");
            var imp = Importieren(Einstellen(new Netfonds(datei), datei));

            Assert.Equal(new[] { 10m, 20m, 30m, 50m, 60m }, new[] { depot, name, praefix, kombi, kombiIF }.Select(id => Eingaenge(id).Rows.Cast<DataRow>().Single().fd("Istbetrag")));
            Assert.Equal(1, imp.GetAnzahlFehler());
        }

        [Fact]
        public void Storno_wird_mit_der_gewaehlten_abgerechneten_Freigabe_verknuepft()
        {
            var v = Vertrag(750000, "ST-750000", "Storch", "Stefan");
            // An EAP entry of 200 that already has an Abrechdatum, the kind of entry a storno is
            // linked to.
            Tests.DBSpecial.Zeilen.Neu("Provisionseingang", "ID", 750009m, "Vertraege", v, "Art", "EAP", "Istbetrag", 200m, "Abrechdatum", new DateTime(2020, 2, 1), "Freigabedatum", new DateTime(2020, 1, 15), "Mandanten", Mandant);
            // Universa's statement carries no due date
            var datei = Datei("VSNR;MK_PROVISIONSART;PROV_BTR;VN_NAME;VN_VORNAME\r\nST-750000;AP;-50,00;Storch;Stefan\r\n");
            var imp = Einstellen(new Universa(datei), datei);
            imp.PrepareProv();

            // After PrepareProv the negative amount is a storno candidate, and the entry 750009 is
            // offered as its child row through the Storno_Freigaben relation.
            var storno = imp.Stornos.Tables["Storno"].Rows.Cast<DataRow>().Single();
            Assert.Equal(750009m, storno.GetChildRows("Storno_Freigaben").Single()["ID"]);
            // The caller's choice: the candidate is tied to entry 750009 with storno type SVN
            // before Start books it.
            imp.SetRelation((int)storno["import_id"], 750009m, "SVN");
            imp.Start(ProvImporto.Verarbeitung.Provimport);

            var r = Eingaenge(v).Rows.Cast<DataRow>().Single(z => z.Get("Art") == "SVN");
            // Stornoprozente relate the storno to the linked entry: 50 of 200 gives 25.
            Assert.Equal((750009m, -50m, 25m), (r.fd("StornierteID"), r.fd("Istbetrag"), r.fd("Stornoprozente")));
            Assert.Equal(-50m, imp.SumStorno);
        }

        [Fact]
        public void Provisionsartenzuordnung_wird_gespeichert_geladen_und_beim_Import_genutzt()
        {
            var v = Vertrag(760000, "VE-760000", "Vogel", "Vera");
            // The loaded mapping is expected to hold one pair only, so the empty insurer name does
            // not come back.
            var zuordnung = new Dictionary<string, List<string>> { ["SP"] = new List<string> { "Folgecourtage", "" } };
            // system-wide (no client): the second save replaces the first
            new MappingProvArten("Vema", Mandant, zuordnung) { MandantenID = null, Description = "erste" }.Save();
            new MappingProvArten("Vema", Mandant, zuordnung) { MandantenID = null, Description = "zweite" }.Save();

            var geladen = new MappingProvArten("Vema", Mandant);
            // The insurer's term comes back in lower case, and the statement's upper-case
            // FOLGECOURTAGE is still expected to map to SP.
            Assert.Equal(("zweite", "SP", "folgecourtage"), (geladen.Description, geladen.TransferToOberflaeche().Single().ProvAlnolin, geladen.TransferToOberflaeche().Single().ProvGesellschaft));
            var datei = Datei("Fälligkeit;Vertragsnummer;Provisionsart;Courtage;VN Nachname;VN Vorname\r\n01.03.2020;VE-760000;FOLGECOURTAGE;9,00;Vogel;Vera\r\n");
            Importieren(Einstellen(new Vema(datei), datei));

            Assert.Equal("SP", Eingaenge(v).Rows.Cast<DataRow>().Single().Get("Art"));
        }

        [Fact]
        public void Gruppe_trennt_zugeordnete_Provisionsarten()
        {
            var v = Vertrag(770000, "AM-770000", "Amsel", "Arno");
            // AP maps to EAP and BP to SP; rows of one type are expected to add up, giving 10 + 2
            // = 12 EAP and 5 SP.
            new MappingProvArten("Ammerlaender", Mandant, new Dictionary<string, List<string>> { ["EAP"] = new List<string> { "AP" }, ["SP"] = new List<string> { "BP" } }).Save();
            var datei = Datei("POLICEN_NR;GESCHAEFTSVORFALL;VON;BETRAG\r\nAM-770000;AP;01.03.2020;10,00\r\nAM-770000;BP;01.03.2020;5,00\r\nAM-770000;AP;01.03.2020;2,00\r\n");
            Importieren(Einstellen(new Ammerlaender(datei), datei));

            Assert.Equal(new[] { ("EAP", 12m), ("SP", 5m) }, Eingaenge(v).Rows.Cast<DataRow>().Select(r => (r.Get("Art"), r.fd("Istbetrag"))).OrderBy(t => t.Item1));
        }

        [Fact]
        public void Vertragsabgleich_findet_den_Vertrag_ueber_den_Erkennungsserver_auch_ohne_Beginn()
        {
            // The statement's NB-7800091 swaps two digits of the stored NB-7800019, so a direct
            // lookup misses; the recognition server at SearchDist 0.3 is expected to find it.
            var v = Vertrag(780000, "NB-7800019", "Rabe", "Rita");
            using (var c = Allgemein.Verbindung.ConnectionManager.GetConnection())
                c.ExecuteNonQuery("UPDATE Vertraege SET Gesellschaften = @G WHERE ID = @ID", "@G", Gesellschaft + 1, "@ID", v);
            // Allianz statements carry no contract start
            var datei = Datei("Ordnungsnummer;Fälligkeit;Name Versicherungsnehmer;Betrag;Art;Provisionsbasissumme;Haftzeit bis\r\nNB-7800091;01.03.2020;Rabe, Rita;10,00;AP;1000;\r\n");
            var imp = Einstellen(new Allianz(datei), datei);
            imp.AdresseErkennung = "http://127.0.0.1:18092/";
            imp.SearchDist = 0.3;
            // an AXA detail file whose contract start is left blank is searched without it
            var w = Vertrag(780010, "AD-7800101", "Reh", "Rolf");
            var axaDatei = Datei("VSNR;VBEGINN;FAELLIGK;PROVART;PROVBETR;NAMEVN;VORNAMEVN;BEWSUMME\r\nAD-7800101;;1032020;AP;12.34;Reh;Rolf;1000\r\n");
            var axa = Einstellen(new AXA_Detaildaten(axaDatei), axaDatei);
            (axa.AdresseErkennung, axa.SearchDist) = (imp.AdresseErkennung, imp.SearchDist);
            // The server listens on the port named in AdresseErkennung, and finally stops it even
            // when a step throws.
            var server = ErkennungServer.Program.Starte(18092);
            try
            {
                imp.PrepareVertrag();
                // The Vertragsabgleich run writes its result as XML into BasisPfad, with a file
                // name that starts with the client ID 700001.
                imp.Start(ProvImporto.Verarbeitung.Vertragsabgleich);
                axa.PrepareVertrag();
            }
            finally { server.Stop(); }

            var ergebnis = new DataSet();
            ergebnis.ReadXml(Directory.GetFiles(imp.BasisPfad, "700001__*.xml").Single());
            var zeile = ergebnis.Tables["Ergebnis"].Rows.Cast<DataRow>().Single();
            Assert.Equal(("NB-7800091", v), (zeile["PoliceNr"], ((Vertrag)zeile["Vertrag"]).ID));
            // The AXA detail file's empty VBEGINN must not stop the match: its first row is
            // expected to carry contract w.
            Assert.Equal(w, (axa.dtImport.Rows[0]["Vertrag"] as Vertrag)?.ID);
        }
    }
}
