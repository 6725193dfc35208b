/*
 * Reads Canada Life commission data as Windows-1252 and maps its columns to the internal names.
 * Normalize first lets the base class run, then applies ReplaceTrim to two columns by position and
 * drops rows without a policy number. It then turns the remaining date strings into DateTime
 * values and writes amounts with a decimal comma. The error pair reports the names of the
 * policyholder and the insured person plus the amount.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class CanadaLife : ProvImporto
    {
        public CanadaLife(string Importdatei) : base(Importdatei, "Canada Life Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "VNR", "PoliceNr" }, { "NAMEVN", "VN_Name" }, { "VORNVN", "VN_Vorname" }, {"NAMEVP", "VP_Name"}, { "VORNVP", "VP_Vorname" }, { "VBEGINN", "Beginn" }, { "BUDAT", "Faelligkeit" }, { "PROV", "Netto" } };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            ReplaceTrim(dt, 1);
            ReplaceTrim(dt, 24);
            
            // Rows whose policy number is empty or only whitespace are dropped before the dates
            // are parsed.
            dt.RemoveRows(r => "".Equals(r["PoliceNr"].ToString().Trim()));     
            
                            
            foreach (DataRow r in dt.Rows)
            {
                r["Faelligkeit"] = GetDatum(r["Faelligkeit"].ToString());
                r["Beginn"] = GetDatum(r["Beginn"].ToString());
                // A dot in the amount becomes a comma, e.g. "12.50" becomes "12,50".
                r["Netto"] = r["Netto"].ToString().Replace('.', ',');
            }

            
        }


        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;VP_Name;VP_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vNVor = r.Get("VN_Vorname", "");
            string vnVP = r.Get("VP_Name", "");
            string vNVorVP = r.Get("VP_Vorname", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + vNVor + ";" + vnVP+ ";"+ vNVorVP + ";" + p);
        }

        

        /// <summary>
        /// The last four characters are the year, the two before them the month, and whatever comes
        /// before that the day. E.g. "1052024" gives 1 May 2024 and "15052024" gives 15 May 2024.
        /// Strings shorter than seven characters give 1 January 1900.
        /// </summary>
        private DateTime GetDatum(string strDatum)
        {
            var d = new DateTime(1900, 1, 1);
            if (strDatum.Length >= 7)
            {
                var tag = strDatum.Replace(strDatum.Right(6), "");
                d = new DateTime(Convert.ToInt16(strDatum.Right(4)),Convert.ToInt16(strDatum.Right(6).Substring(0,2)),Convert.ToInt16(tag));
            }

            return d;
        }
    }
}
