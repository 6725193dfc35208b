/*
 * Imports Skandia commission data as Windows-1252. Normalize joins the two commission type columns
 * into PROVART and drops rows without a policy number. Errors list first name, surname and amount,
 * in that order.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;


namespace CaldeNex
{
    public class Skandia : ProvImporto
    {
        public Skandia(string Importdatei) : base(Importdatei, "Skandia Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "vers.-Nr.", "PoliceNr" }, { "vn-vorname", "VN_Vorname" }, { "vn-nachname", "VN_Name" }, { "gutschrift/storno", "Netto" }, { "ab_datum", "Faelligkeit" }, { "faellig", "Beginn" }, { "provisionsart", "PROVART" }, { "gevo", "PROVART2" } };
        }

        protected override void Normalize(System.Data.DataTable dt)
        {
            base.Normalize(dt);
            foreach (System.Data.DataRow r in dt.Rows)
                r["PROVART"] = r["PROVART"]?.ToString() + r["PROVART2"].ToString();
            // Rows with an empty policy number are removed only after the type join, which runs on
            // every row.
            dt.RemoveRows(r => String.IsNullOrEmpty(r["PoliceNr"].ToString()));

        }

        public override string GetFehlerHeader()
        {
            // First name comes before surname here, matching the order in which Fehler joins them.
            return base.GetFehlerHeader() + ";VN_Vorname;VN_Name;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Vorname", "");
            string vNVor = r.Get("VN_Name", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + vNVor + ";" + p);
        }
    }
}
