/*
 * Imports AXA commission detail files whose named columns are renamed through FelderMapping.
 * NormalizeProv turns compact day-month-year text into dates with GetDatum, swaps the decimal
 * point in Netto for a comma and drops rows without a policy number, which Normalize already
 * removes once. Rows are grouped and summed by the same key as the AXA import, and error lines
 * carry commission type, policyholder name, first name and amount.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für AXA_Detaildaten
    /// </summary>
    public class AXA_Detaildaten : ProvImporto
    {
        public AXA_Detaildaten(string Importdatei) : base(Importdatei, "AXA Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // Left are source headers, right the names the rest of this class reads; BEWSUMME
            // supplies Wertungssumme for the grouping key.
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"VBEGINN" ,            "Beginn"},
                                    {"FAELLIGK" ,           "Faelligkeit"},
                                    {"VSNR" ,               "PoliceNr"},
                                    {"PROVART" ,            "PROVART"},
                                    {"PROVBETR" ,           "Netto"},
                                    {"NAMEVN" ,             "VN_Name"},
                                    {"VORNAMEVN" ,          "VN_Vorname"},
                                    {"BEWSUMME" ,           "Wertungssumme"}
                                };
        }

        #region Hilfsmethoden
        public override string BafinNr { get { return "5515"; } }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            foreach (DataRow r in dt.Rows)
            {
                // Faelligkeit and Beginn are replaced by DateTime values; text shorter than seven
                // characters yields 1 January 1900 instead of an error.
                r["Faelligkeit"] = GetDatum(r["Faelligkeit"].ToString());
                r["Beginn"] = GetDatum(r["Beginn"].ToString());
                // Only the point is swapped, so 12.50 becomes 12,50 and all other characters stay.
                r["Netto"] = r["Netto"].ToString().Replace('.', ',');
            }
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Provisionsart;VN_Name;VN_Vorname;Betrag";
        }

        /// <summary>
        /// Values follow the message in the order GetFehlerHeader names them.
        /// </summary>
        public override void Fehler(string Nachricht, DataRow r)
        {
            Fehler(Nachricht + ";" + r.Get("PROVART") + ";" + r.Get<string>("VN_Name") + ";" + r.Get<string>("VN_Vorname") + ";" + r.Get<string>("Netto"));
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // One group per policy number, commission type, due date and Wertungssumme, with Netto
            // summed as decimal.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], a = r["PROVART"], d = r["Faelligkeit"], e = r["Wertungssumme"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }

        /// <summary>
        /// Taking Right(n) as the last n characters, the last four are the year, the two before
        /// them the month and everything in front the day. Example: 1032024 gives 1 March 2024 and
        /// 15122023 gives 15 December 2023. Non-numeric parts make Convert.ToInt16 throw, and an
        /// impossible day or month makes the DateTime constructor throw.
        /// </summary>
        private System.DateTime GetDatum(string strDatum)
        {
            System.DateTime datum = new System.DateTime(1900, 1, 1);
            if (strDatum.Length >= 7)
            {
                string strTag = strDatum.Replace(strDatum.Right(6), "");
                datum = new System.DateTime(System.Convert.ToInt16(strDatum.Right(4)), System.Convert.ToInt16(strDatum.Right(6).Substring(0, 2)), System.Convert.ToInt16(strTag));
            }
            return datum;
        }
        #endregion

    }
}
