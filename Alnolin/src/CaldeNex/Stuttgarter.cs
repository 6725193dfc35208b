/*
 * Imports Stuttgarter commission data as Windows-1252 and reports the fixed identifier "1104".
 * PrepareInput adds a positional header, and Normalize keeps only "OZ4" records with a policy
 * number whose Bewegungsart is not 30 to 35. It parses amounts with a trailing sign and turns the
 * YYMM or YYMMDD date strings into DateTime values. NormalizeProv builds the commission type from
 * three columns. Grouping merges rows by policy, type, dates and the absolute Wertungssumme.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace CaldeNex
{
    public class Stuttgarter : ProvImporto
    {
        public override string BafinNr
        {
            get
            {
                return "1104";
            }
        }

        public Stuttgarter(string Importdatei) : base(Importdatei, "Stuttgarter Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "Satzart", "Satzart" }, { "PoliceNr", "PoliceNr" }, { "Beginn", "Beginn" }, { "VN_Name", "VN_Name" }, { "Netto", "Netto" }, { "Faelligkeit", "Faelligkeit" }, { "Bewegungsart", "Bewegungsart" },  { "Bezugsart", "Bezugsart" }, { "Wertungssumme", "Wertungssumme" } };
        }
        protected override void PrepareInput()
        {
            base.PrepareInput();
            // Names are placed by column position. PROVART is the last named column, and
            // NormalizeProv overwrites it.
            string zeile = "Satzart;;;PoliceNr;Beginn;;Bezugsart;;Sparte;;;;Bewegungsart;VN_Name;Wertungssumme;;Netto;Faelligkeit;;;;;;;;;;;;;;;;PROVART";
            AddDummyHeaderZeile(Source, Encoding, zeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // Rows are kept only if Satzart holds the string "OZ4". Rows without a policy number
            // are dropped next.
            dt.RemoveRows(r => !"OZ4".Equals(r["Satzart"])); 
            dt.RemoveRows(r => String.IsNullOrEmpty(r["PoliceNr"].ToString()));
            // Bewegungsart values "30" to "35" are dropped after trimming. NormalizeProv repeats
            // the same filter.
            dt.RemoveRows(r => new string[] {"30","31","32","33","34","35"}.Contains(r["Bewegungsart"].ToString().Trim()));

            foreach (DataRow r in dt.Rows)
            {
                string pr = r["Netto"].ToString().TrimStart('0');
                // Last character is the sign, the decimal comma is written, e.g. "0001250,00-" gives
                // -1250 and "00000+" gives 0; an empty value makes Substring throw.
                r["Netto"] = Convert.ToDecimal("0" + pr.Substring(0, pr.Length - 1)) * (pr.Right(1) == "-" ? -1 : 1);
                
                // Wertungssumme is parsed the same way as Netto, with the trailing sign character
                // and the leading zeros removed.
                string pr1 = r["Wertungssumme"].ToString().TrimStart('0');
                r["Wertungssumme"] = Convert.ToDecimal("0" + pr1.Substring(0, pr1.Length - 1)) * (pr1.Right(1) == "-" ? -1 : 1);

                r["Faelligkeit"] = GetDatum(r["Faelligkeit"].ToString());
                r["Beginn"] = GetDatum(r["Beginn"].ToString());
            }

        }

        /// <summary>
        /// The removal is repeated here, so these rows stay out even if this step sees rows that
        /// Normalize did not filter.
        /// </summary>
        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            dt.RemoveRows(r => new string[] { "30", "31", "32", "33", "34", "35" }.Contains(r["Bewegungsart"].ToString().Trim()));
            // The three texts are joined with no separator, e.g. "45", "A" and "B" give "45AB".
            foreach (DataRow r in dt.Rows)
                r["PROVART"] = r["Bewegungsart"].ToString() + r["Bezugsart"].ToString() + r["Sparte"].ToString();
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
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // For Bewegungsart "45" or "55" the Wertungssumme part of the key is null, so those
            // rows group regardless of that value. Otherwise the absolute value is used, so +1000
            // and -1000 fall into the same group.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"], Beginn = r["Beginn"], Wertungssumme = new string[] { "45", "55" }.Contains(r["Bewegungsart"].ToString().Trim()) ? null : (Decimal?)Math.Abs(r.Get<decimal>("Wertungssumme")) }).Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
        }

        /// <summary>
        /// "2403" gives 1 March 2024, and "240315" gives 15 March 2024. Years are always counted
        /// from 2000, and any other length gives 1 January 1900.
        /// </summary>
        private DateTime GetDatum(string strDatum)
        {
            var d = new DateTime(1900, 1, 1);
            if (strDatum.Length == 4)
                d = new DateTime(2000 + Convert.ToInt16(strDatum.Substring(0, 2)), Convert.ToInt16(strDatum.Substring(2, 2)), 1);
            if (strDatum.Length == 6)
                d = new DateTime(2000 + Convert.ToInt16(strDatum.Substring(0, 2)), Convert.ToInt16(strDatum.Substring(2, 2)), Convert.ToInt16(strDatum.Substring(4, 2)));

            return d;
        }
    }
}
