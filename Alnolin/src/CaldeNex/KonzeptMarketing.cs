/*
 * Imports KonzeptMarketing commission data after trimming the raw source file, stripping its first
 * line and its last five lines before parsing. Rows without a policy number are dropped after the
 * base normalization. The rest are grouped by policy number and settlement type, with their
 * amounts summed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class KonzeptMarketing : ProvImporto
    {
        public KonzeptMarketing(string Importdatei) : base(Importdatei, "KonzeptMarketing Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "VS-Nr", "PoliceNr" },
                { "Beginn", "Beginn" },
                { "Gesamt", "Netto" },
                { "Vers.-Nehmer", "VN_Name" },
                { "Abr.-Art", "PROVART" },
                { "Fällig", "Faelligkeit" }
            };
        }

        protected override void PrepareInput()
        {
            // Base preparation runs first; the line removal then works on Source, using the same
            // Encoding the file is read with.
            base.PrepareInput();

            //Entfernen der ersten Zeile
            RemoveFirstRow(Source, Encoding);
            // The loop runs five times with one RemoveLastRow call each, so five lines are cut
            // from the end of the file.
            for (int i = 0; i < 5; i++)
            {
                RemoveLastRow(Source, Encoding);
            }
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The due date is not part of the key; PrepareProv keeps bookings of several due dates
            // apart.
            return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"] }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get("VN_Name", "");
            Fehler($"{Nachricht};{VN}");
        }
    }
}
