/*
 * Runs one call of each library against the database that ConnectionManager opens, and prints one
 * numbered line per result. Aufraeumen first deletes what an earlier run left in the ID range
 * 500000–599999, and Anlegen then inserts the client, adviser, insurers, product, customer and
 * contract that the later steps read. The order matters: the inserts would collide with leftover
 * keys without the cleanup, and the lookups, import and settlement need those rows. A temporary
 * folder holds the generated CSV files and the import's protocol. Neu turns column/value pairs
 * into each parameterised INSERT.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Alnolin.DBSpecial.Helper;
using CaldeNex;
using DMS;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using NORDEREN.DB;
using NORDEREN.Formatting;

namespace Beispiel
{
    /// <summary>
    /// One real call of each part against the configured database (connection string "Alnolin"):
    /// inserts its own rows (IDs 5xxxxx, deleted first, so it can run again) and prints each result.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Every ID lies in 500000–599999, the range Aufraeumen deletes, and so does the second
        /// insurer at Gesellschaft + 1.
        /// </summary>
        const decimal Mandant = 500001, Berater = 500010, Gesellschaft = 500020, Produkt = 500030, KundenID = 500100, PersonID = 500110,
            VertragsID = 500200, Stufe = 500300;
        /// <summary>
        /// The same number is given to the import as AbrNr and, cast to uint, to the settlement dry
        /// run.
        /// </summary>
        const int Abrechnungsnummer = 501;
        /// <summary>
        /// Stored in Usernamen for the adviser and reused as document owner, for the rights lookup
        /// and for the settlement.
        /// </summary>
        const string Benutzer = "beispiel";

        static void Main()
        {
            // The Guid gives each run its own folder, so two runs never share files.
            var ordner = Path.Combine(Path.GetTempPath(), "alnolin_beispiel_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            using (var c = Allgemein.Verbindung.ConnectionManager.GetConnection())
            {
                Console.WriteLine("Verbindung: " + c.Database + " auf " + c.DataSource);
                Aufraeumen(c);
                Anlegen(c);

                // 004/005: a CSV file read into a DataTable
                var csv = Path.Combine(ordner, "kunden.csv");
                // The first data row quotes a Name that contains the separator, so a quote-aware
                // reader keeps "Müller; GmbH" as one field. The second row has an empty Ort.
                File.WriteAllText(csv, "Name;Ort;PLZ\n\"Müller; GmbH\";Berlin;10115\nSchulz;;80331\n", Encoding.UTF8);
                // Both readers get the same file and separator, and the printed line compares
                // their row counts.
                var dt = csv_tfp.TFP.Csv.ToDataTable(csv, ";");
                var dt2 = csv_tfp.Standard.Csv.ToDataTable(csv, ";");
                Console.WriteLine($"1. CSV: {dt.Rows.Count} Zeilen, Spalten {string.Join("/", dt.Columns.Cast<System.Data.DataColumn>().Select(s => s.ColumnName))}, " +
                                  $"erste Zeile '{dt.Rows[0]["Name"]}' (Standard: {dt2.Rows.Count} Zeilen)");

                // 003: a NORDEREN helper
                var name = Format.SplitName("Frau Dr. Anna Maria Schulz");
                Console.WriteLine($"2. NORDEREN Format.SplitName: {name.Geschlecht}, Titel {name.Titel}, Vorname {name.Vorname}, Nachname {name.Nachname}");

                // 006: the insurer of a statement recognized among the companies in the database
                var bekannte = c.Fill("SELECT ID, Name, Kurzbezeichnung, BaFinNummer FROM Gesellschaften WHERE ID BETWEEN @von AND @bis", "@von", Gesellschaft, "@bis", Gesellschaft + 9)
                    .Rows.Cast<System.Data.DataRow>()
                    .Select(r => new LGesellschaft((decimal)r["ID"], (string)r["Name"], r["Kurzbezeichnung"] as string, null, r["BaFinNummer"] as string, null));
                // A query company with only a name set, to be matched against the two insurers
                // inserted in the ID range.
                var gesucht = new SGesellschaft("Allianz Leben", null, null);
                // Each known company is scored by Query.Erkenne and the highest score wins. First
                // throws InvalidOperationException if the range holds no company.
                var erkannt = bekannte.Select(g => (g, wert: Query.Erkenne(g, gesucht, true))).OrderByDescending(t => t.wert).First();
                Console.WriteLine($"3. Erkennung: 'Allianz Leben' ist Gesellschaft {erkannt.g.ID} '{erkannt.g}' (Erkennung {erkannt.wert:0.00})");

                // 007: a document stored with a keyword and found again by it
                var doc = new Document(new SchlagworteLoader()) { Username = Benutzer, Documentname = "Beispiel.txt", Comment = "Beispiel", MimeType = "text/plain",
                    Content = Encoding.UTF8.GetBytes("Ein Dokument des Beispiels") };
                // The loader creates the detail, so it is cast to Schlagwort before its text is
                // set.
                var wort = (Schlagwort)new SchlagworteLoader().CreateDetail();
                wort.Text = "Beispieldokument";
                // The keyword is attached before Save, so it is stored together with the document.
                doc.AddDetailRef(wort);
                doc.Save();
                // Single throws unless the pattern matches exactly one keyword.
                var treffer = SchlagworteLoader.Find("Beispiel*", c).Single();
                var gefunden = DetailBase.LoadDocument(treffer.ID, true);
                Console.WriteLine($"4. DMS: Dokument {doc.DocumentID} gespeichert, über '{treffer.Text}' gefunden: {gefunden.Documentname}, " +
                                  $"'{Encoding.UTF8.GetString(gefunden.Content)}'");

                // 002 DBSpecial: a customer looked up with a user's rights on it
                var kunde = Kunde.GetKunde(KundenID);
                Console.WriteLine($"5. DBSpecial: Kunde {kunde.KNR} {kunde.PVorname} {kunde.PName}, {kunde.Adresse}; Rechte von '{Benutzer}': " +
                                  AgentaHelper.GetBerechtigung(Benutzer, "KUNDEN", KundenID));

                // 002 CaldeNex: a small commission statement imported as releases of the contract
                var datei = Path.Combine(ordner, "provision.csv");
                // Written in code page 1252 with CRLF line ends and decimal commas. The first
                // row's policy number differs from the stored "BSP-500200" only in its separator.
                // The second names a policy number no contract carries.
                File.WriteAllText(datei, "Faelligkeit;Policenummer;PROVART;Netto;Name;Vorname;Beginn\r\n" +
                                         "01.03.2024;BSP 500200;;120,00;Beispiel;Berta;01.01.2024\r\n" +
                                         "01.03.2024;UNBEKANNT-1;;5,00;Niemand;Nina;01.01.2024\r\n", Encoding.GetEncoding(1252));
                // BasisPfad and Protokollpfad point at the same folder; Protokollpfad ends in a
                // directory separator.
                var import = new ProfIT(datei)
                {
                    ExtranetMandantenID = Mandant, FreigabeMandantenID = -1, AbrNr = Abrechnungsnummer,
                    BasisPfad = Path.Combine(ordner, "Protokoll"), Protokollpfad = Path.Combine(ordner, "Protokoll") + Path.DirectorySeparatorChar
                };
                import.PrepareProv();
                import.Start(ProvImporto.Verarbeitung.Provimport);
                // Reads back the release rows the import wrote for the example contract.
                var freigaben = c.Fill("SELECT Art, Istbetrag FROM Provisionseingang WHERE Vertraege = @V", "@V", VertragsID).Rows.Cast<System.Data.DataRow>();
                Console.WriteLine($"6. CaldeNex: Provisionseingang {import.SumEingang:#,##0.00} EUR, {import.GetAnzahlFehler()} Zeile(n) mit Fehler; Freigaben: " +
                                  string.Join(", ", freigaben.Select(r => $"{r["Art"]} {r["Istbetrag"]:#,##0.00}")));

                // 002 Abrechnung: a dry run of the settlement of these releases (nothing is saved)
                var probe = Alnolin.Abrechnung.Business.Abrechnung.MandantAbrechnen(c, Benutzer, Mandant, (uint)Abrechnungsnummer, DateTime.Today);
                Console.WriteLine($"7. Abrechnung (Probelauf): {probe.Vertraege.Count} Freigabe(n), {probe.Fehler.Count} Fehler; Eingang " +
                                  $"{probe.Eingaenge.Sum(e => e.Betrag):#,##0.00} EUR; Ausgänge: " +
                                  string.Join(", ", probe.Ausgaenge.Select(a => $"Mitarbeiter {a.MitarbeiterID} ({a.Beteiligungsart}) brutto {a.Bruttoprovision:#,##0.00}, netto {a.Nettoprovision:#,##0.00}")));
            }
            // Reached only when every step before it returned without an exception.
            Directory.Delete(ordner, true);
        }

        /// <summary>Deletes the rows of an earlier run (IDs 5xxxxx).</summary>
        static void Aufraeumen(DbConnection c)
        {
            // Each entry holds a table and its key column, so the format yields e.g. "DELETE FROM
            // Vertraege WHERE ID BETWEEN @von AND @bis". Tables that point at others come before
            // the tables they point at, e.g. Provisionseingang and Vertragsstatus before
            // Vertraege, and Mandanten last.
            foreach (var t in new[] { "Provisionseingang WHERE Vertraege", "Vertragsstatus WHERE Vertraege", "VertragsKonstanten WHERE VertragsID", "Vertraege WHERE ID",
                                      "KundenPersonen WHERE KundenID", "Person WHERE ID", "Kunden WHERE ID", "Provisionsformel WHERE ID", "Produkte WHERE ID",
                                      "Prozente WHERE Stufe", "Mitarbeiterstufe WHERE Mitarbeiter", "Karriereplan WHERE ID", "UserRollen WHERE Usernamen",
                                      "Usernamen WHERE ID", "Mitarbeitermandant WHERE Mitarbeiter", "Mitarbeiter WHERE ID", "Gesellschaften WHERE ID", "Mandanten WHERE ID" })
                c.ExecuteNonQuery($"DELETE FROM {t} BETWEEN @von AND @bis", "@von", 500000m, "@bis", 599999m);
            // Sparten is keyed by the text Nummer, not a number in the ID range, so it is deleted
            // on its own.
            c.ExecuteNonQuery("DELETE FROM Sparten WHERE Nummer = @S", "@S", "BSP");
        }

        /// <summary>A client, an adviser with a login, two insurers, a product with its formula, a customer and a contract.</summary>
        static void Anlegen(DbConnection c)
        {
            // Start of validity for the adviser's client membership, career level, percentages and
            // formula.
            var seit = new DateTime(2020, 1, 1);
            // Used as the open end date of every validity period.
            var ewig = new DateTime(9999, 12, 31);
            Neu(c, "Mandanten", "ID", Mandant, "Name", "Beispielmandant", "Nummer", "B1", "Art", "Vertrieb");
            Neu(c, "Gesellschaften", "ID", Gesellschaft, "Name", "Allianz Lebensversicherungs-AG", "Kurzbezeichnung", "Allianz Leben", "BaFinNummer", "1001");
            Neu(c, "Gesellschaften", "ID", Gesellschaft + 1, "Name", "Zurich Versicherung", "BaFinNummer", "2002");
            Neu(c, "Mitarbeiter", "ID", Berater, "Name", "Berater", "Vorname", "Bernd", "Nummer", "M" + Berater, "Eintrittsdatum", seit, "Status", "Aktiv", "Taetigkeit", "Vertrieb");
            Neu(c, "Usernamen", "ID", Berater, "MAID", Berater, "Username", Benutzer);
            Neu(c, "Mitarbeitermandant", "Mitarbeiter", Berater, "Mandant", Mandant, "Eintritt", seit, "Austritt", ewig);
            Neu(c, "Karriereplan", "ID", Stufe, "Mandanten", Mandant);
            Neu(c, "Mitarbeiterstufe", "Mitarbeiter", Berater, "Karriereplan", Stufe, "Beginn", seit, "Ende", ewig);
            Neu(c, "Prozente", "Prozent", 100m, "BPProzent", 100m, "Stornoreserve", 0m, "Stufe", Stufe, "GueltigAb", seit, "GueltigBis", ewig, "Mandanten", Mandant, "Pauschal", 0m);
            Neu(c, "Sparten", "Nummer", "BSP", "Gruppe", "Leben");
            Neu(c, "Produkte", "ID", Produkt, "Gesellschaften", Gesellschaft, "Nummer", "BSP-1", "Sparte", "BSP");
            // For the contract's Beitrag of 50 the formula gives 50 * 12 * 0.2 = 120, the Netto of
            // the statement's matching row.
            Neu(c, "Provisionsformel", "ID", Produkt, "Produkte", Produkt, "Mandanten", Mandant, "Provisionsart", "EAP", "Beginn", seit, "Ende", ewig,
                "Stornoprozente", 10m, "Verteilungsart", "NORMAL", "Eingang", "Beitrag*12*0.2", "Ausgang", "Beitrag*12*0.2");
            // Aufraeumen does not delete Vertragsstati, so the status is inserted only if it is
            // missing, and reruns add no duplicate.
            c.ExecuteNonQuery("IF NOT EXISTS (SELECT 1 FROM Vertragsstati WHERE Art = @A) INSERT INTO Vertragsstati (Art, Gruppe) VALUES (@A, @A)", "@A", "Vertrag");
            Neu(c, "Kunden", "ID", KundenID, "Nummer", "K" + KundenID, "Strasse", "Hauptstr.", "Hausnummer", "5", "Postleitzahl", "10115", "Ort", "Berlin", "Typ", 1, "Mitarbeiter", Berater);
            Neu(c, "Person", "ID", PersonID, "Name", "Beispiel", "Vorname", "Berta", "PersonArt", 1, "Kunden", KundenID);
            Neu(c, "KundenPersonen", "KundenID", KundenID, "PersonID", PersonID);
            // The contract's Policenummer becomes "BSP-500200", the number the statement's first
            // row refers to.
            Neu(c, "Vertraege", "ID", VertragsID, "Kunden", KundenID, "Person", PersonID, "Mandanten", Mandant, "Mitarbeiter", Berater, "Produkte", Produkt,
                "Gesellschaften", Gesellschaft, "Antragsnummer", "A" + VertragsID, "Policenummer", "BSP-" + VertragsID, "Antragsdatum", new DateTime(2023, 12, 1),
                "Beginndatum", new DateTime(2024, 1, 1), "Zahlweise", "M", "Beitrag", 50m, "Einheiten", 3m, "Vermittlerprozente", 0m, "Bilanzengruppe", "Versicherung");
            Neu(c, "Vertragsstatus", "Vertraege", VertragsID, "Status", "Vertrag", "Datum", new DateTime(2023, 12, 1), "GueltigBis", ewig);
            Neu(c, "VertragsKonstanten", "VertragsID", VertragsID, "Beitrag", 50m);
        }

        /// <summary>INSERT INTO tabelle with column/value pairs as parameters.</summary>
        static void Neu(DbConnection c, string tabelle, params object[] spaltenUndWerte)
        {
            // Column names are the entries at even indexes. For ("ID", 5, "Name", "x") this gives
            // ["ID", "Name"].
            var spalten = Enumerable.Range(0, spaltenUndWerte.Length / 2).Select(i => (string)spaltenUndWerte[2 * i]).ToArray();
            // Names get an "@" and values stay as they are, giving ["@ID", 5, "@Name", "x"] as
            // name/value pairs for ExecuteNonQuery.
            var parameter = spaltenUndWerte.Select((w, i) => i % 2 == 0 ? "@" + w : w).ToArray();
            // Builds e.g. "INSERT INTO t (ID, Name) VALUES (@ID, @Name)". Table and column names
            // go into the SQL text, and only the values are passed as parameters.
            c.ExecuteNonQuery($"INSERT INTO {tabelle} ({string.Join(", ", spalten)}) VALUES ({string.Join(", ", spalten.Select(s => "@" + s))})", parameter);
        }
    }
}
