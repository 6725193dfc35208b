/*
 * Imports Liechtenstein Life commission data, taking the purchase price column (Kaufpreis) as the
 * amount, with no due-date column mapped. After the base normalization, rows without a policy
 * number are removed before grouping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class LiechtensteinLife0819 : ProvImporto
    {
        public LiechtensteinLife0819(string Importdatei) : base(Importdatei, "Liechtenstein Life 08/2019 Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "FV", "PoliceNr" },
                { "Beginn", "Beginn" },
                { "Kaufpreis", "Netto" },
                { "VN Name", "VN_Name" },
                { "Art", "PROVART" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Rows whose PoliceNr turns into an empty string are removed so they do not collect
            // into one group keyed by an empty number.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        /// <summary>
        /// Example: rows for one FV with Art "AP" at 100.00 and Art "BP" at 20.00 form one group
        /// with Netto 120.00, because PROVART is not part of the key.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Groups only by contract number, so every booking of a contract and commission type is
            // summed into one amount regardless of name.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get("VN_Name", "");
            var Betrag = r.Get("Netto", "");
            Fehler($"{Nachricht};{VN};{Betrag}");
        }
    }
}
