using System;
using System.Data;
using System.IO;
using System.Text;
using Allgemein.Verbindung;
using CaldeNex;
using NORDEREN.DB;
using static Tests.DBSpecial.Zeilen;

namespace Tests.CaldeNex
{
    /// <summary>The client, employee, product and contracts a commission import finds (IDs 7xxxxx), and the import as its caller runs it.</summary>
    static class Bestand
    {
        public const decimal Mandant = 700001, Mitarbeiter = 700002, Produkt = 700003, Fonds = 700004, Gesellschaft = 700005;
        static bool angelegt;

        public static void Anlegen()
        {
            if (angelegt) return;
            angelegt = true;
            Neu("Mandanten", "ID", Mandant, "Name", "CaldeNex-Mandant", "Nummer", "CX1", "Art", "Vertrieb", "MaxProvProEH", 20m);
            NeuerMitarbeiter(Mitarbeiter);
            Neu("Gesellschaften", "ID", Gesellschaft, "Name", "CX-Versicherung", "BaFinNummer", "5515");
            Neu("Gesellschaften", "ID", Gesellschaft + 1, "Name", "CX-Leben", "BaFinNummer", "6949");
            Neu("Sparten", "Nummer", "CX", "Gruppe", "CXGruppe");
            Neu("Produkte", "ID", Produkt, "Gesellschaften", Gesellschaft, "Nummer", "CXP", "Sparte", "CX");
            Neu("Produkte", "ID", Fonds, "Gesellschaften", Gesellschaft, "Nummer", "CXF", "Sparte", "CX", "WKN", "847402", "ISIN", "DE0008474024");
            Neu("Vertragsstati", "Art", "CX-Vertrag", "Gruppe", "Vertrag");
            using (var c = ConnectionManager.GetConnection())
            {
                // AXA's policy numbers lose their prefix and leading zeros on import (Konverter, BaFin 5515)
                c.ExecuteNonQuery("INSERT INTO Konvertierung (Bereich, Bafin, Mandanten, Umwandlung, Muster, Ersetzung) VALUES ('Geldkonto', '5515', @M, 'Import', '^AXA0*', '')", "@M", Mandant);
            }
            foreach (var produkt in new[] { Produkt, Fonds })
                foreach (var art in new[] { "EAP", "SP", "DYN" })
                    Neu("Provisionsformel", "ID", 700000 + produkt - Produkt + (art == "EAP" ? 10 : art == "SP" ? 20 : 30), "Produkte", produkt, "Mandanten", Mandant, "Provisionsart", art,
                        "Beginn", new DateTime(2000, 1, 1), "Ende", new DateTime(2099, 12, 31), "Eingang", "100", "Ausgang", "80");
        }

        /// <summary>A contract of a new customer (ID + 1, person ID + 2) with a status valid today.</summary>
        public static decimal Vertrag(decimal id, string policenummer, string name, string vorname, decimal? produkt = null, DateTime? beginn = null)
        {
            Anlegen();
            Neu("Kunden", "ID", id + 1, "Nummer", "K" + id, "Mitarbeiter", Mitarbeiter);
            Neu("Person", "ID", id + 2, "Name", name, "Vorname", vorname, "Kunden", id + 1);
            Neu("KundenPersonen", "KundenID", id + 1, "PersonID", id + 2);
            Neu("Vertraege", "ID", id, "Kunden", id + 1, "Person", id + 2, "Mandanten", Mandant, "Mitarbeiter", Mitarbeiter, "Produkte", produkt ?? Produkt,
                "Gesellschaften", Gesellschaft, "Antragsnummer", "A" + id, "Policenummer", policenummer, "Antragsdatum", beginn ?? new DateTime(2020, 1, 1),
                "Beginndatum", beginn ?? new DateTime(2020, 1, 1), "Zahlweise", "M", "Beitrag", 50m, "Einheiten", 3m, "Vermittlerprozente", 0m, "Bilanzengruppe", "Standard");
            Neu("Vertragsstatus", "Vertraege", id, "Status", "CX-Vertrag", "Datum", DateTime.Today.AddYears(-1), "GueltigBis", new DateTime(9999, 12, 31));
            return id;
        }

        /// <summary>Writes the statement file (cp1252 unless given) into a new folder.</summary>
        public static string Datei(string inhalt, Encoding encoding = null)
        {
            var ordner = Path.Combine(Path.GetTempPath(), "caldenex_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            var datei = Path.Combine(ordner, "import.csv");
            File.WriteAllText(datei, inhalt, encoding ?? Encoding.GetEncoding(1252));
            return datei;
        }

        /// <summary>The caller's knobs: own clients of the test client, the contract's client, a fixed billing number, protocol beside the file,
        /// its folder the store of the numbered import copies (the folder's path holds a "_").</summary>
        public static T Einstellen<T>(T importer, string datei) where T : ProvImporto
        {
            importer.ExtranetMandantenID = Mandant;
            importer.FreigabeMandantenID = -1;
            importer.AbrNr = 77;
            importer.Protokollpfad = Path.Combine(Path.GetDirectoryName(datei), "Protokoll") + Path.DirectorySeparatorChar;
            importer.BasisPfad = Directory.CreateDirectory(importer.Protokollpfad).FullName;
            return importer;
        }

        /// <summary>PrepareProv and Start(Provimport).</summary>
        public static T Importieren<T>(T importer) where T : ProvImporto
        {
            importer.PrepareProv();
            importer.Start(ProvImporto.Verarbeitung.Provimport);
            return importer;
        }

        /// <summary>The Provisionseingang rows of a contract, in ID order.</summary>
        public static DataTable Eingaenge(decimal vertrag)
        {
            using (var c = ConnectionManager.GetConnection())
                return c.Fill("SELECT ID, Art, StornierteID, Sollbetrag, Istbetrag, Faelligkeit, Stornoprozente, Username, Abrechnungsnummer, Mandanten, Einheiten, Auftrag FROM Provisionseingang WHERE Vertraege = @V ORDER BY ID", "@V", vertrag);
        }
    }
}
