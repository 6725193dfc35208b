/*
 * Imports RV/Kravag/Condor commission data without passing an encoding. Normalize puts the "ag"
 * column in front of the policy number, which is padded to nine digits. Grouping merges rows by
 * policy and due date only, summing their net amounts.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CaldeNex
{
    public class RV_Kravag_Condor : ProvImporto
    {
        public RV_Kravag_Condor(string Importdatei) : base(Importdatei, "RV_Kravag_Condor Import Prov")
        {
            FelderMapping = new Dictionary<string, string>() { { "beg_wirk_dat", "Faelligkeit" }, { "prov_art", "PROVART" }, { "prov_betr", "Netto" }, { "vn_name", "VN_Name" }, { "vsnr", "PoliceNr" } };
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            foreach (DataRow r in dt.Rows)
            {
                string polNr = r["PoliceNr"].ToString();
                // The "ag" column is not part of the mapping and is read under its name from the
                // file.
                string ag = r["ag"].ToString();
                // E.g. ag "7" and "1234" give "7000001234"; numbers longer than nine characters
                // are kept without padding.
                string polNrMitNullen = ag + polNr.PadLeft(9, '0');

                r["PoliceNr"] = polNrMitNullen;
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
        /// The commission type is not part of the key, so rows with different types for the same
        /// policy and due date are summed together.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], Faelligkeit = r["Faelligkeit"] }).Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
