/*
 * Imports Gothaer commission data. PrepareInput replaces the file's first line with a positional
 * header, so that the columns get the names the mapping expects. Normalize keeps only records of
 * Satzart "400" and removes the agent number from each policy number. GetGroupedData then merges
 * rows by policy, commission type and due date and adds up their net amounts.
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
    public class Gothaer : ProvImporto
    {
        public override string BafinNr
        {
            get
            {
                return "5858";
            }
        }

        public Gothaer(string Importdatei) : base(Importdatei, "Gothaer Import Prov-Daten")
        {
            FelderMapping = new Dictionary<string, string>() { { "Satzart", "Satzart" }, { "PoliceNr", "PoliceNr" }, { "GESCH-AGT", "GESCH-AGT" }, { "Faelligkeit", "Faelligkeit" }, { "Netto", "Netto" }, { "PROVART", "PROVART" }, { "VN_Name", "VN_Name" } };
        }

        protected override void PrepareInput()
        {
            // The base step runs first. The first line is then dropped and the dummy header added,
            // so the header takes its place.
            base.PrepareInput();
            RemoveFirstRow(Source, Encoding);
            // Each name sits at its column position, and the empty slots between semicolons leave
            // the other columns unnamed.
            string zeile = "Satzart;;;;PoliceNr;;GESCH-AGT;;;;Faelligkeit;;;;;;;;;;;;;Netto;;;;VN_Name;;;;;;;;PROVART;;;;";
            AddDummyHeaderZeile(Source, Encoding, zeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // "400".Equals is given the cell object, so a row survives only if the cell holds the
            // string "400".
            dt.RemoveRows(r => !"400".Equals(r["Satzart"]));
            // Every occurrence of the GESCH-AGT text is removed from the policy number. E.g.
            // "4711123456" with agent "4711" becomes "123456". Rows with an empty agent keep their
            // number.
            for (int zeile = 0; zeile < dt.Rows.Count; zeile++)
                if (dt.Rows[zeile]["GESCH-AGT"].ToString() != "")
                    dt.Rows[zeile]["PoliceNr"] = dt.Rows[zeile]["PoliceNr"].ToString().Replace(dt.Rows[zeile]["GESCH-AGT"].ToString(), "");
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
        /// Rows that share a policy number, commission type and due date become one group whose
        /// Netto is the sum of its rows.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"] }).Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
