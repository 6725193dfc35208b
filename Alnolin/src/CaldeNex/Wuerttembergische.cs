/*
 * Imports Württembergische commission data and overrides BafinNr with the fixed value "1005". Nine
 * leading lines are stripped from the source before parsing, and rows without a policy number are
 * dropped after normalization. Amounts are summed per policy number, commission type and due date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class Wuerttembergische : ProvImporto
    {
        public override string BafinNr => "1005";

        public Wuerttembergische(string Importdatei) : base(Importdatei, "Wuerttembergische Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "Versicherungs-Nr.", "PoliceNr" },
                { "Fäll. Dat Vertrag", "Faelligkeit" },
                { "Name VN", "VN_Name" },
                { "Betrag", "Netto" },
                { "Cour. Art", "PROVART" },
                { "Vertrag", "Vertrag2" }
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();

            // The loop runs for i from 0 through 8, which is nine passes, so nine leading lines
            // are removed.
            for (int i = 0; i <= 8; i++)
                RemoveFirstRow(Source, Encoding);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Rows whose PoliceNr turns into an empty string are removed so they never reach
            // grouping.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get("VN_Name", "");
            var Betrag = r.Get("Netto", "");
            Fehler($"{Nachricht};{VN};{Betrag}");
        }

        /// <summary>
        /// Example: two rows for one policy with the same type and due date at 40.00 and 10.00 give
        /// Netto 50.00, while a row with a different due date forms its own group.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
