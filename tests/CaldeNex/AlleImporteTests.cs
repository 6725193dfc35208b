using System;
using System.Collections.Generic;
using System.Linq;
using CaldeNex;
using Xunit;
using static Tests.CaldeNex.Bestand;

namespace Tests.CaldeNex
{
    public class AlleImporteTests
    {
        /// <summary>Lines the importer drops before the header and after the data; positional files (their width given) have no header of their own.</summary>
        static readonly Dictionary<string, (int Vor, int Nach, int Positionen)> Aufbau = new Dictionary<string, (int, int, int)>
        {
            ["AXA"] = (0, 0, 39), ["Continetale"] = (0, 0, 50), ["Gothaer"] = (0, 0, 40), ["HDI"] = (0, 0, 62), ["HaftpflichtkasseDarmstadt"] = (0, 0, 22),
            ["Helvetia"] = (0, 0, 18), ["Helvetia_LEBEN"] = (0, 0, 13), ["OstanglerBrandgilde"] = (0, 0, 25), ["Stuttgarter"] = (0, 0, 34),
            ["HamburgerFeuerkasse"] = (2, 0, 32), ["Interlloyd"] = (3, 0, 0), ["Itzehoer"] = (7, 6, 0), ["VHV"] = (4, 0, 0),
            ["Wuerttembergische"] = (9, 0, 0), ["KonzeptMarketing"] = (1, 5, 0), ["Provinzial"] = (1, 0, 0), ["Waldenburger"] = (13, 2, 0),
        };

        /// <summary>Columns beyond the mapping, values in the insurer's own format, and padding to a column count (+N).</summary>
        static readonly Dictionary<string, string> Zusatz = new Dictionary<string, string>
        {
            ["AXA_Detaildaten"] = "VBEGINN=1032020;FAELLIGK=1032020", ["CanadaLife"] = "VBEGINN=1032020;BUDAT=1032020;+25", ["Generali"] = "+12", ["VHV"] = "+14",
            ["Dela"] = "Lastschrift=0;Gutschrift=1,00", ["Ideal"] = "Soll=0;Haben=1,00", ["KSAuxilia"] = "ABRECHNUNGSMONAT=03.2020", ["RV_Kravag_Condor"] = "ag=12",
        };

        static string Wert(string feld) =>
            feld == "PoliceNr" ? "P1" : new[] { "Faelligkeit", "Beginn" }.Contains(feld) ? "01.03.2020" : new[] { "Netto", "Wertungssumme", "Beitrag" }.Contains(feld) ? "1,00" : "1";

        [Fact]
        public void Jeder_Importer_bereitet_eine_Abrechnung_vor()
        {
            Anlegen();
            var fehler = new List<string>();
            foreach (var typ in typeof(ProvImporto).Assembly.GetTypes().Where(t => typeof(ProvImporto).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    var leer = Datei("x");
                    var mapping = ((ProvImporto)Activator.CreateInstance(typ, leer)).FelderMapping;
                    Aufbau.TryGetValue(typ.Name, out var a);
                    var spalten = mapping.ToDictionary(m => m.Key, m => Wert(m.Value));
                    foreach (var z in Zusatz.TryGetValue(typ.Name, out var zusatz) ? zusatz.Split(';') : new string[0])
                        if (z.StartsWith("+"))
                            while (spalten.Count < int.Parse(z.Substring(1))) spalten["X" + spalten.Count] = "1";
                        else
                            spalten[z.Split('=')[0]] = z.Split('=')[1];
                    var zeile = a.Positionen > 0 ? string.Join(";", Enumerable.Repeat("01032020", a.Positionen)) : string.Join(";", spalten.Values);
                    var inhalt = string.Concat(Enumerable.Repeat("Vorspann\r\n", a.Vor)) + string.Join(";", spalten.Keys) + "\r\n" + zeile + "\r\n" + string.Concat(Enumerable.Repeat("Nachspann\r\n", a.Nach));
                    var datei = Datei(inhalt);
                    Einstellen((ProvImporto)Activator.CreateInstance(typ, datei), datei).PrepareProv();
                }
                catch (Exception e)
                {
                    fehler.Add(typ.Name + ": " + e.GetType().Name + " " + e.Message + " " + e.StackTrace?.Split('\n').FirstOrDefault());
                }
            }
            Assert.True(fehler.Count == 0, string.Join("\n", fehler));
        }
    }
}
