/*
 * Imports a Zurich file in the Windows-1252 code page. It maps two source columns, "Provisionsart"
 * and "Grund", into two type fields. Normalize joins them into one commission type, and rows are
 * summed per policy, that joined type and due date. Error lines carry the policyholder and the
 * amount.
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
    public class Zuerich : ProvImporto
    {
        public Zuerich(string Importdatei) : base(Importdatei, "Zürich Import Prov-Daten",
            Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "Beginn/Fälligkeit", "Faelligkeit" },
                { "VSNR/Stamm-Nr", "PoliceNr" },
                { "Provisionsart", "PROVART" },
                { "Provision", "Netto" },
                { "VN / Buchungstext", "VN_Name" },
                { "Grund", "PROVART2" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // The reason is appended with no separator: "AP" and "Neu" give "APNeu". A DBNull
            // reason adds nothing, because it converts to an empty string.
            foreach (DataRow r in dt.Rows) r["PROVART"] = r["PROVART"]?.ToString() + r["PROVART2"];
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
        
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Because PROVART now holds the joined text, the same type with two different reasons
            // ends up in two groups.
            return from r in dtImport.AsEnumerable()
                      group r by new { P = r["PoliceNr"], A = r["PROVART"], F = r["Faelligkeit"] }
                into g
                      select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }
    }
}
