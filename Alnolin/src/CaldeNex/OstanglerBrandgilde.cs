/*
 * Imports an Ostangler Brandgilde file whose first line is dropped and replaced by a fixed header.
 * Data columns are then found by their position in that header, and the mapping keeps the names
 * unchanged. Rows are summed per policy, type and due date, and error lines carry first and last
 * name of the policyholder and the amount.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    public class OstanglerBrandgilde : ProvImporto
    {
        public OstanglerBrandgilde(string Importdatei) : base(Importdatei, "Ostangler Import Prov-Daten",
            Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "PoliceNr", "PoliceNr" },
                { "PROVART", "PROVART" },
                { "Netto", "Netto" },
                { "Faelligkeit", "Faelligkeit" },
                { "VN_Name", "VN_Name" },
                { "VN_Vorname", "VN_Vorname" }
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The first line is removed before the header is added, so the new header is not the
            // line that gets dropped.
            RemoveFirstRow(Source, Encoding);
            // Fields are split at semicolons: PoliceNr is field 1, PROVART 5, Netto 10,
            // Faelligkeit 11, VN_Name 15 and VN_Vorname 17, out of 25. A file with its columns in
            // other places fills the wrong names, and empty fields stay unnamed.
            string strHeader =
                ";PoliceNr;;;;PROVART;;;;;Netto;Faelligkeit;;;;VN_Name;;VN_Vorname;;;;;;;";
            AddDummyHeaderZeile(Source, Encoding, strHeader);
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string VN_Vorname = r.Get("VN_Vorname", "");
            string Betrag = r.Get("Netto", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + VN_Vorname + ";" + Betrag);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Rows for one policy, type and due date are combined, and their Netto values are
            // summed.
            return from r in dtImport.AsEnumerable()
                      group r by new { P = r["PoliceNr"], A = r["PROVART"], F = r["Faelligkeit"] }
                into g
                      select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }
    }
}
