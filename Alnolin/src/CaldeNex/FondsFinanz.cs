/*
 * Imports FondsFinanz fund commissions as fund contracts handled by the fund contract manager.
 * Normalize keeps only the mapped columns and then copies the combined ISIN/WKN value into a new
 * ISIN column, so both columns hold the same identifier. NormalizeProv afterwards drops rows whose
 * remark contains "VLAE". Commission is summed per depot number, customer last and first name,
 * commission type and ISIN/WKN.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class FondsFinanz : ProvImporto
    {
        public FondsFinanz(string Importdatei) : base(Importdatei, "FondsFinanz Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // The source "ISIN/WKN" column maps to WKN only; ISIN is filled from it later in
            // Normalize.
            FelderMapping = new Dictionary<string, string>
            {
                { "Depotnummer", "PoliceNr" },
                { "Buchungsdatum", "Faelligkeit" },
                { "Prov.Art", "PROVART" },
                { "Provision", "Netto" },
                { "Kunde Nachname", "VN_Name" },
                { "Kunde Vorname", "VN_Vorname" },
                { "Fondsname", "Fondsname" },
                { "ISIN/WKN", "WKN" },
                { "Anlagebetrag", "Beitrag" },
                { "Bemerkung", "Bemerkung" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            //FondsFinanz csv anpassen
            var remove = new List<string>();
            // Names are gathered before removal because the column collection must not change
            // while it is enumerated; Bemerkung survives since it is a mapped value, and
            // NormalizeProv reads it.
            foreach (DataColumn c in dtImport.Columns)
                if (!FelderMapping.ContainsValue(c.ColumnName))
                    remove.Add(c.ColumnName);
            foreach (var r in remove)
                dtImport.Columns.Remove(r);

            // The ISIN column is added only after the pruning pass, because it is not among the
            // mapped values and would otherwise be removed again.
            dtImport.Columns.Add("ISIN");

            foreach (DataRow r in dtImport.Rows)
            {
                r["ISIN"] = r["WKN"];
            }
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);

            // Contains is case-sensitive, so only the upper-case text "VLAE" anywhere in the
            // remark removes a row.
            dt.RemoveRows(r => r["Bemerkung"].ToString().Contains("VLAE"));
        }

        public override Vertrag CreateVertrag()
        {
            return new VertragFond();
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Name;Vorname;Provisionsart;Betrag;WKN;Fondsname;Beitrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var Name = r.Get("VN_Name", "");
            var Vorname = r.Get("VN_Vorname", "");
            var Provisionsart = r.Get("PROVART", "");
            var Betrag = r.Get("Netto", "");
            var Fondsname = r.Get("Fondsname", "");
            var WKN = r.Get("WKN", "");
            var Beitrag = r.Get("Beitrag", "");

            Fehler($"{Nachricht};{Name};{Vorname};{Provisionsart};{Betrag};{WKN};{Fondsname};{Beitrag}");
        }

        public override VertraegeManager GetVertraegeManager()
        {
            return new VertrageManagerFonds(dtImport);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Example: two rows for one depot with the same customer, type and WKN and amounts
            // 3.00 and -1.00 form one group with Netto 2.00.
            return dtImport.AsEnumerable().GroupBy(r => new
            {
                PoliceNr = r["PoliceNr"],
                VN_Name = r["VN_Name"],
                VN_Vorname = r["VN_Vorname"],
                PROVART = r["PROVART"],
                WKN = r["WKN"]
            }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
