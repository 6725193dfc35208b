/*
 * Reads an Allianz commission file in the Windows-1252 code page and maps its columns onto the
 * shared column names used below. Error lines get the policyholder name and amount added. Rows are
 * summed per group, where a group is policy, commission type, due date, absolute basis sum and
 * liability end.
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
    public class Allianz : ProvImporto
    {
        public override string BafinNr => "6949";

        public Allianz(string Importdatei) : base(Importdatei, "Allianz Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Each key is a column name of the file; each value is the column name the methods
            // below read, such as "Netto" or "PROVART".
            FelderMapping = new Dictionary<string, string>
            {
                { "Ordnungsnummer", "PoliceNr" },
                { "Fälligkeit", "Faelligkeit" },
                { "Name Versicherungsnehmer", "VN_Name" },
                { "Betrag", "Netto" },
                { "Art", "PROVART" },
                { "Provisionsbasissumme", "Wertungssumme" },
                { "Haftzeit bis", "HaftzeitBis" }
            };
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            // This runs after the base normalization has filled the table, so the removal sees the
            // already mapped rows.
            RemoveRows(dt, 2, true);
        }

        public override string GetFehlerHeader()
        {
            // The two added header columns must stay in the same order as the two values Fehler
            // appends.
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
            // Math.Abs on Wertungssumme puts a basis of 1000 and one of -1000 into one group, so
            // Netto 50 and -50 on the same policy, type, due date and liability end sum to 0.
            return from r in dtImport.AsEnumerable()
                      group r by new { P = r["PoliceNr"], A = r["PROVART"], F = r["Faelligkeit"], W = Math.Abs(r.Get<decimal>("Wertungssumme")), HB = r["HaftzeitBis"] }
                into g
                      select new MyGroupedData
                      {
                          Rows = g.ToList(),
                          Netto = g.Sum(z => z.Get<decimal>("Netto"))
                      };
        }
    }
}
