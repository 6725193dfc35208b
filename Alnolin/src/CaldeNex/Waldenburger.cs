/*
 * Imports Waldenburger commission files by cutting a fixed preamble and footer from the raw file
 * and stamping every data line with a due date taken from the preamble. The date is read from the
 * eighth line of the original file, moved back one month and appended as Faelligkeit, and grouping
 * sums Netto per policy and due date.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für die Waldenburger
    /// </summary>
    public class Waldenburger : ProvImporto
    {
        #region Konstruktor
        public Waldenburger(string Importdatei) : base(Importdatei, "Waldenburger Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"Vertrags-Nr."      , "PoliceNr"},
                                    {"Courtage"  , "Netto"},
                                    {"Name"      , "VN_Name"},
                                    {"Vorname"   , "VN_Vorname"},
                            };
        }
        #endregion
        #region Hilfsmethoden

        protected override void PrepareInput()
        {
            base.PrepareInput();
            for (int i = 0; i < 7; i++)
            {
                RemoveFirstRow(Source, Encoding);
            }
            //Datum Abrechnung merken und hinter Faelligkeit schreiben
            DateTime dt = DateTime.MinValue;
            string[] lines;
            // After seven removals the first remaining line should hold the billing date;
            // semicolons become spaces so it can parse, e.g. 31.03.2024;; becomes 31.03.2024 with
            // trailing spaces. TryParse uses the current culture and leaves dt at
            // DateTime.MinValue on failure.
            lines = File.ReadAllLines(Source, Encoding);
            if (lines.Length > 0)
            {
                string l = lines[0].Replace(';', ' ');
                DateTime.TryParse(l, out dt);
            }
            // The date line and the five lines after it are removed, leaving the column header
            // first.
            for (int i = 0; i < 6; i++)
            {
                RemoveFirstRow(Source, Encoding);
            }
            AddColumns(Source, Encoding, new List<string>() { "Faelligkeit" });
            // When no date parsed, nothing is appended and Faelligkeit stays empty.
            if (dt != DateTime.MinValue)
            {
                lines = File.ReadAllLines(Source, Encoding);
                // AddMonths clamps to the month's last day, so 31.03.2024 becomes 29.02.2024.
                dt = dt.AddMonths(-1);
                // Index 0, the header, is skipped; the formatted date is appended directly to the
                // end of each other line.
                for (int i = 1; i < lines.Length; i++)
                {
                    lines[i] += string.Format("{0:dd.MM.yyyy}", dt);
                }
                File.WriteAllLines(Source, lines, Encoding);
            }
            // The last two lines are removed after stamping, so they received the date before
            // being dropped.
            RemoveLastRow(Source, Encoding);
            RemoveLastRow(Source, Encoding);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // When a date was parsed every row carries the same Faelligkeit, so groups are in
            // effect one per policy number.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], d = r["Faelligkeit"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion

    }
}
