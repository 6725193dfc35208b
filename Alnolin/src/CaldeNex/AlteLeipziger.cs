/*
 * Adapts the shared ProvImporto import to an Alte Leipziger commission file read with code page
 * 1252. The constructor maps the file's column headers to internal field names, and Normalize then
 * drops rows without a contract number after the base step. GetGroupedData sums Netto per group.
 * Fehler and GetFehlerHeader add the policyholder name and the amount to each semicolon-separated
 * error line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class AlteLeipziger : ProvImporto
    {
        public AlteLeipziger(string Importdatei) : base(Importdatei, "Alte Leipziger Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // Values are the internal column names that the later steps read; for example,
            // "Vergütung" is read as Netto.
            FelderMapping = new Dictionary<string, string>
            {
                { "Vertrags-Nr.", "PoliceNr" },
                { "Erläuterungen", "PROVART" },
                { "Änderungsdatum", "Faelligkeit" },
                { "Vergütung", "Netto" },
                { "VN-Name", "VN_Name" },
                { "Bewertungssumme (BWS)", "Wertungssumme" }
            };
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get("VN_Name", "");
            var Betrag = r.Get("Netto", "");
            Fehler($"{Nachricht};{VN};{Betrag}");
        }
        public override string GetFehlerHeader()
        {
            // Appended columns follow the order used in Fehler.
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Drops rows lacking a contract number.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        /// <summary>
        /// Two rows with an equal key and Netto 20.00 and -5.00 form one group with Netto 15.00.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The valuation sum is part of the key, so rows differing only in that value stay in
            // separate groups.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"], Wertungssumme = r["Wertungssumme"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
