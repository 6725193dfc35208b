/*
 * Adapts the shared ProvImporto import to a Liechtenstein Life commission file read with code page
 * 1252. The mapping renames headers such as "FV" and "Kaufpreis" to PoliceNr and Netto, and
 * Normalize removes rows without a contract number. GetGroupedData sums Netto per contract,
 * policyholder and insured person. Fehler and GetFehlerHeader add the policyholder, the insured
 * person and the amount to each semicolon-separated error line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class LiechtensteinLife : ProvImporto
    {
        public LiechtensteinLife(string Importdatei) : base(Importdatei, "Liechtenstein Life Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // No Faelligkeit column is mapped here, so the due date cannot take part in grouping.
            FelderMapping = new Dictionary<string, string>
            {
                { "FV", "PoliceNr" },
                { "Beginn", "Beginn" },
                { "Kaufpreis", "Netto" },
                { "VN Name", "VN_Name" },
                { "VP Name", "VP_Name" },
                { "Art", "PROVART" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Rows without a contract number are discarded.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        public override string GetFehlerHeader()
        {
            // Three extra columns, in the order Fehler writes them.
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get("VN_Name", "");
            var VP = r.Get("VP_Name", "");
            var Betrag = r.Get("Netto", "");
            Fehler($"{Nachricht};{VN};{VP};{Betrag}");
        }

        /// <summary>
        /// Rows with Netto 100.00 and 40.00 for the same contract, policyholder and insured person
        /// form one group with Netto 140.00.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Groups by contract, policyholder and insured person; all bookings of one commission
            // type for that combination are summed.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], VN_Name = r["VN_Name"], VP_Name = r["VP_Name"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
