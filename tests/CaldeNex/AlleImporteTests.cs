/*
 * Runs one theory case for each concrete ProvImporto subclass in the CaldeNex assembly. Each case
 * registers a contract under a policy number derived from the importer's position. It then writes
 * a one-row import file in that importer's layout, built from FelderMapping and the per-importer
 * tables, runs PrepareProv, and expects exactly that contract with the amount 12.34. Aufbau,
 * EigenerKopf and Zusatz are keyed by type name, so a renamed importer quietly falls back to the
 * plain layout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using CaldeNex;
using NORDEREN.DB;
using Xunit;
using static Tests.CaldeNex.Bestand;

namespace Tests.CaldeNex
{
    /// <summary>Every importer, given one booking on a known contract in its own layout, recognises the contract and keeps the amount.</summary>
    public class AlleImporteTests
    {
        /// <summary>
        /// Sorting by name keeps IndexOf stable, and the test derives each importer's distinct
        /// contract ID from that index.
        /// </summary>
        static readonly List<Type> Importer = typeof(ProvImporto).Assembly.GetTypes().Where(t => typeof(ProvImporto).IsAssignableFrom(t) && !t.IsAbstract).OrderBy(t => t.Name).ToList();

        public static IEnumerable<object[]> Namen => Importer.Select(t => new object[] { t.Name });

        /// <summary>Lines the importer drops before its header (the statement date among them) and after the data.</summary>
        static readonly Dictionary<string, (int Vor, int Nach)> Aufbau = new Dictionary<string, (int, int)>
        {
            // Vor date lines go before the header and Nach "Nachspann" lines after the data row;
            // an importer missing here gets (0, 0) as the default.
            ["HamburgerFeuerkasse"] = (2, 0), ["Interlloyd"] = (3, 0), ["Itzehoer"] = (7, 6), ["VHV"] = (4, 0), ["Wuerttembergische"] = (9, 0),
            ["KonzeptMarketing"] = (1, 5), ["Provinzial"] = (1, 0), ["Waldenburger"] = (13, 2), ["Allianz"] = (0, 2),
        };

        /// <summary>Record files: the importer puts its own positional header before them.</summary>
        static readonly string[] EigenerKopf = { "AXA", "Continetale", "Gothaer", "HDI", "HaftpflichtkasseDarmstadt", "Helvetia", "Helvetia_LEBEN", "OstanglerBrandgilde", "Stuttgarter", "HamburgerFeuerkasse" };

        /// <summary>Columns beyond the mapping or in the insurer's own format ({P} the policy number, {N} its digits), padding to a column count (+N), and column order (a bare name first).</summary>
        static readonly Dictionary<string, string> Zusatz = new Dictionary<string, string>
        {
            ["AXA"] = "StornoRes=0,00", ["Apella"] = "ISIN=", ["AXA_Detaildaten"] = "VBEGINN=1012020;FAELLIGK=1032020;PROVBETR=12.34", ["CanadaLife"] = "VBEGINN=1012020;BUDAT=1032020;PROV=12.34;+25",
            ["Continetale"] = "VersNr1=IMP;PoliceNr={N};Faelligkeit=01032020;Beginn=01012020", ["Gothaer"] = "Satzart=400;GESCH-AGT=",
            ["HDI"] = "InhaltK=K;Buchungsdatum=01.03.2020;PoliceNr=IMP-0{N}", ["Stuttgarter"] = "Satzart=OZ4;Netto=0000012,34+;Wertungssumme=0001000,00+;Faelligkeit=200301;Beginn=200101",
            ["Generali"] = "+12", ["VHV"] = "+14", ["Dela"] = "Lastschrift=0;Gutschrift=12,34", ["Ideal"] = "Soll=0;Haben=12,34", ["KSAuxilia"] = "ABRECHNUNGSMONAT=03.2020",
            ["RV_Kravag_Condor"] = "ag=", ["Nuernberger"] = "TEILPROVISION=-12,34", ["Volkswohlbund"] = "LAST=0", ["Rhion"] = "Erhebungs Zeitraum=01.03.2020-31.03.2020",
            ["Netfonds"] = "Depotnummer;Kunde Nachname;Kunde Vorname;WKN;Transaktionsdatum;Provisionsart;Bewertungsbasis=1.000,00",
        };

        /// <summary>
        /// Gives a field its test value by its mapped name; for example "Netto" gives "12,34",
        /// which the final assert expects as 12.34m, and any field not listed gives "1".
        /// </summary>
        static string Wert(string feld, string importer, string police) =>
            feld == "PoliceNr" ? police : feld == "Netto" ? "12,34" : feld == "Faelligkeit" ? "01.03.2020" : feld == "Beginn" ? "01.01.2020" : feld == "VN_Name" ? importer : feld == "VN_Vorname" ? "Ida"
            : feld == "WKN" ? "847402" : feld == "ISIN" ? "DE0008474024" : new[] { "Wertungssumme", "Beitrag" }.Contains(feld) ? "1000,00" : "1";

        /// <summary>The positional header the importer writes before a record file.</summary>
        static string[] Kopf(Type typ)
        {
            // Creates the importer on a scratch file and invokes the non-public PrepareInput by
            // reflection, which must be declared on ProvImporto itself or GetMethod finds nothing.
            // The header is then the first line of that file.
            var datei = Datei("x");
            typeof(ProvImporto).GetMethod("PrepareInput", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Activator.CreateInstance(typ, datei), null);
            return File.ReadAllLines(datei)[0].Split(';');
        }

        [Theory]
        [MemberData(nameof(Namen))]
        public void Importer_erkennt_den_Vertrag_und_uebernimmt_den_Betrag(string name)
        {
            var typ = Importer.Single(t => t.Name == name);
            // IDs step by 10 per importer, so the importer at index 3 gets id 701030 and police
            // "IMP701030".
            var id = 701000m + 10 * Importer.IndexOf(typ);
            var police = "IMP" + id;
            // This importer is used only to read FelderMapping and to see whether CreateVertrag
            // gives a fund contract, which gets Fonds when the contract is set up.
            var leer = (ProvImporto)Activator.CreateInstance(typ, Datei("x"));
            var mapping = leer.FelderMapping;
            Vertrag(id, police, name, "Ida", leer.CreateVertrag() is VertragFond ? Fonds : (decimal?)null);

            // An entry of the form "+N" is not a column; it is the column count to pad to.
            var zusatz = Zusatz.TryGetValue(name, out var z) ? z.Split(';').Select(s => s.Replace("{P}", police).Replace("{N}", id.ToString())).ToList() : new List<string>();
            // Bare Zusatz names come first, then the mapping's keys, with duplicates dropped. The
            // loop below then pads with X-numbered columns, so "+12" with 9 names adds X9, X10 and
            // X11.
            var namen = EigenerKopf.Contains(name) ? Kopf(typ).ToList()
                : zusatz.Where(s => !s.StartsWith("+")).Select(s => s.Split('=')[0]).Concat(mapping.Keys).Distinct().ToList();
            while (zusatz.FirstOrDefault(s => s.StartsWith("+")) is string plus && namen.Count < int.Parse(plus.Substring(1))) namen.Add("X" + namen.Count);
            // A "name=value" entry in Zusatz wins. Otherwise Wert is given the mapped field, or
            // the column name itself, and an empty column name stays empty.
            string wert(string n) => zusatz.FirstOrDefault(s => s.StartsWith(n + "="))?.Substring(n.Length + 1) ?? (n == "" ? "" : Wert(mapping.TryGetValue(n, out var f) ? f : n, name, police));
            Aufbau.TryGetValue(name, out var a);
            // the preamble carries the statement date (Waldenburger's due date is the month before it)
            var datei = Datei(string.Concat(Enumerable.Repeat("15.04.2020\r\n", a.Vor)) + string.Join(";", namen) + "\r\n" + string.Join(";", namen.Select(wert)) + "\r\n"
                              + string.Concat(Enumerable.Repeat("Nachspann\r\n", a.Nach)));
            var imp = Einstellen((ProvImporto)Activator.CreateInstance(typ, datei), datei);
            imp.PrepareProv();

            // Exactly one row must come out of PrepareProv, naming the registered contract with
            // the amount unchanged.
            Assert.Equal(new[] { (id, 12.34m) }, imp.dtImport.Rows.Cast<DataRow>().Select(r => (((Vertrag)r["Vertrag"]).ID, r.Get<decimal>("Netto"))));
        }
    }
}
