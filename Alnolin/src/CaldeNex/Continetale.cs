/*
 * Imports Continetale commission files by replacing the first line with a fixed positional header,
 * then builds a combined policy number and reformats dates. The header supplies the names VersNr1
 * and PoliceNr that Normalize joins, and NormalizeProv rewrites Faelligkeit and Beginn from
 * eight-digit text into dotted form.
 */
using System.Collections.Generic;
using System.Data;
using System;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für die Continetale
    /// </summary>
    public class Continetale : ProvImporto
    {
        #region Kontruktor
        public Continetale(string Importdatei) : base(Importdatei, "Continetale Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
            {
                {"Faelligkeit" ,"Faelligkeit"},
                {"PoliceNr" ,"PoliceNr"},
                {"PROVART" ,"PROVART"},
                {"Netto" ,"Netto"},
                {"VN_Name" ,"VN_Name"},
                {"Beginn" ,"Beginn"},
            };
        }
        #endregion

        #region Hilfsmethoden
        protected override void PrepareInput()
        {
            base.PrepareInput();
            RemoveFirstRow(Source, Encoding);
			// Fields are positional; VersNr1 is named so Normalize can put it in front of the
			// policy number.
			string str = "VersNr1;;;Faelligkeit;;;;;;;;PoliceNr;VN_Name;;;;;Beginn;;;;;PROVART;;;;;;;;Netto;;;;;;;;;;;;;;;;;;;";
			AddDummyHeaderZeile(Source, Encoding,str);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Example: VersNr1 12 and PoliceNr 345 give "12 345"; an empty VersNr1 leaves a
                // leading space.
                dt.Rows[i]["PoliceNr"] = string.Format(@"{0} {1}", dt.Rows[i]["VersNr1"], dt.Rows[i]["PoliceNr"]);
            }
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The first eight characters are read as ddMMyyyy, so 01032024 becomes 01.03.2024;
                // shorter text makes Substring throw ArgumentOutOfRangeException.
                dt.Rows[i]["Faelligkeit"] = dt.Rows[i]["Faelligkeit"].ToString().Substring(0, 2) + "." + dt.Rows[i]["Faelligkeit"].ToString().Substring(2, 2) + "." + dt.Rows[i]["Faelligkeit"].ToString().Substring(4, 4);
                dt.Rows[i]["Beginn"] = dt.Rows[i]["Beginn"].ToString().Substring(0, 2) + "." + dt.Rows[i]["Beginn"].ToString().Substring(2, 2) + "." + dt.Rows[i]["Beginn"].ToString().Substring(4, 4);
            }
        }
        #endregion

    }
}
