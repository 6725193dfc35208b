/*
 * Imports Helvetia commission data as Windows-1252. PrepareInput swaps the first line for the
 * positional header held in Zeile. Normalize drops trailing rows, and grouping merges rows by
 * policy, commission type and due date with summed net amounts. Helvetia_LEBEN reuses this flow
 * with another header and extra cleanup.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CaldeNex
{
    public class Helvetia : ProvImporto
    {

        /// <summary>
        /// This positional header is written in place of the file's first line. Helvetia_LEBEN
        /// overwrites it in its constructor, so the new value only applies if PrepareInput runs
        /// after construction has finished.
        /// </summary>
        public string Zeile = ";Versicherungs-Schein-Nr.;Versicherungsnehmer;Abrechnungszeitraum von;;;;;;Verguetungsgrundlage;;;;;;Verguetung;;";


        public Helvetia(string Importdatei) : base(Importdatei, "Helvetia Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "Versicherungs-Schein-Nr.", "PoliceNr" }, { "Versicherungsnehmer", "VN_Name" }, { "Abrechnungszeitraum von", "Faelligkeit" }, { "Verguetung", "Netto" }, { "Verguetungsgrundlage", "PROVART" } };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            RemoveFirstRow(Source, Encoding);
            AddDummyHeaderZeile(Source, Encoding, Zeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // The last two rows are removed, and only when at least two exist. A smaller table is
            // left as it is.
            if (dt.Rows.Count >= 2)
            {
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            }
        }


        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + p);
        }
        /// <summary>
        /// Rows with the same policy number, commission type and due date become one group whose
        /// Netto is their sum.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new {PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"] }).Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
        }

    }

    /// <summary>
    /// Uses the Helvetia flow with its own column layout. It strips leading zeros from policy
    /// numbers and removes more rows from the end.
    /// </summary>
    public class Helvetia_LEBEN : Helvetia
    {

         public Helvetia_LEBEN(string Importdatei) : base(Importdatei)
        {
             Zeile = ";Versicherungsnehmer;Versicherungs-Schein-Nr.;;;;Abrechnungszeitraum von;;Verguetungsgrundlage;;Verguetung;;";
        }

        /// <summary>
        /// The base step has already removed two trailing rows. If at least three rows remain
        /// afterwards, three more are removed, so five rows are removed in total.
        /// </summary>
        protected override void Normalize(DataTable dt)
        {
             base.Normalize(dt);

            foreach (DataRow r in dt.Rows)
            {
                // Leading zeros are stripped, e.g. "000123" becomes "123".
                r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart('0');
            }

            if (dt.Rows.Count >= 3)
            {
                 dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            }
        }        
    }
}
