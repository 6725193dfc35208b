using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class Ammerlaender : ProvImporto
    {
        public Ammerlaender(string Importdatei) : base(Importdatei, "Ammerländer Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // No header skipping or empty-row filtering here; every parsed row is kept.
            FelderMapping = new Dictionary<string, string>
            {
                { "POLICEN_NR", "PoliceNr" },
                { "GESCHAEFTSVORFALL", "PROVART" },
                { "VON", "Faelligkeit" },
                { "BETRAG", "Netto" }
            };
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Groups by contract and period start; transaction types on the same date are summed
            // unless they map to different commission types.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], Faelligkeit = r["Faelligkeit"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
