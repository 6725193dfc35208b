/*
 * Imports a Rhion file in the Windows-1252 code page. Normalize turns the collection period into
 * its start date and drops rows whose first column is an empty string. Rows are then summed per
 * policy, reason and that start date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    public class Rhion : ProvImporto
    {
        public Rhion(string Importdatei) : base(Importdatei, "Rhion Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "Vertrag", "PoliceNr" },
                { "Erhebungs Zeitraum", "Faelligkeit" },
                { "Grund", "PROVART" },
                { "Versicherungsnehmer", "VN_Name" },
                { "Courtagebetrag", "Netto" }
            };
        }

        protected override void Normalize(DataTable dt)
        {

            base.Normalize(dt);
            // This has to run before grouping, because the converted date is part of the grouping
            // key.
            for (int i = 0; i < dt.Rows.Count; i++)
                dt.Rows[i]["Faelligkeit"] = GetBeginnDatum(dt.Rows[i]["Faelligkeit"].ToString());

            // Only a cell holding the string "" matches; DBNull or any other value in the first
            // column keeps the row.
            dt.RemoveRows(r => "".Equals(r[0]));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string Betrag = r.Get("Netto", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + Betrag);
        }

        /// <summary>
        /// Any length other than 21 gives 1 January 1900, for example a single date "01.04.2014" of
        /// length 10.
        /// </summary>
        private DateTime GetBeginnDatum(string strDatum)
        {
            DateTime dtBeginn = new DateTime(1900, 1, 1);
            if (strDatum.Length == 21) //01.04.2014-30.04.2014
            {
                strDatum = strDatum.Left(10);
                // For "15.07.2020-14.08.2020" the first ten characters are "15.07.2020": positions
                // 6 to 9 give the year 2020, 3 to 4 the month 7, and 0 to 1 the day 15, so the
                // result is 15 July 2020. Non-digits here make Convert.ToInt16 throw.
                dtBeginn = new DateTime(Convert.ToInt16(strDatum.Substring(6, 4)),
                    Convert.ToInt16(strDatum.Substring(3, 2)), Convert.ToInt16(strDatum.Substring(0, 2)));
            }

            return dtBeginn;
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return from r in dtImport.AsEnumerable()
                group r by new { P = r["PoliceNr"], A = r["PROVART"], F = r["Faelligkeit"] }
                into g
                select new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };
        }
    }
}
