/*
 * Imports Direkt-Assekuranz commission data, taking the source "PROV" column as the amount that is
 * summed while the source "Netto" column is kept as Netto2. After the base normalization, rows
 * without a policy number are dropped. The rest are grouped by policy number, policyholder and due
 * date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class DirektAssekuranz : ProvImporto
    {
        public DirektAssekuranz(string Importdatei) : base(Importdatei, "Direkt-Assekuranz Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "Vers. Nummer", "PoliceNr" },
                { "Vers. Nehmer", "VN_Name" },
                { "Fällig von", "Faelligkeit" },
                { "Netto", "Netto2" },
                { "PROV", "Netto" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Rows whose PoliceNr turns into an empty string are removed here, so they never form
            // a group of their own during grouping.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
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

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], VN_Name = r["VN_Name"], Faelligkeit = r["Faelligkeit"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
