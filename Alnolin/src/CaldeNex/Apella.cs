/*
 * Maps Apella CSV columns onto the shared import field names, trims the table down to the mapped
 * columns, and treats each contract as a fund contract handled by the fund contract manager. Rows
 * are grouped by account number, customer name, commission type and WKN, and each group's
 * commission is summed. Error lines carry the fund details so a failed row can be traced back to
 * its source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using NORDEREN.DB;

namespace CaldeNex
{
    public class Apella : ProvImporto
    {
        public Apella(string Importdatei) : base(Importdatei, "Apella Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // Keys are the source column headers and values the internal column names; the column
            // pruning in Normalize keeps only columns whose name appears among these values.
            FelderMapping = new Dictionary<string, string>
            {
                { "Kontonummer", "PoliceNr" },
                { "WKN", "WKN" },
                { "ISIN", "ISIN" },
                { "Courtageart", "PROVART" },
                { "Courtagesumme", "Netto" },
                { "Datum", "Faelligkeit" },
                { "Produkt", "Fondsname" },
                { "Kundenname", "VN_Name" },
                { "Anlagesumme", "Anlagesumme" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            //Apella csv anpassen
            var remove = new List<string>();
            // Column names are collected first and removed in a second loop, because changing the
            // column collection while a foreach runs over it throws an InvalidOperationException.
            foreach (DataColumn c in dtImport.Columns)
                if (!FelderMapping.ContainsValue(c.ColumnName))
                    remove.Add(c.ColumnName);
            foreach (var r in remove)
                dtImport.Columns.Remove(r);
        }

        public override Vertrag CreateVertrag()
        {
            return new VertragFond();
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Name;Provisionsart;Betrag;WKN;ISIN;Fondsname;Anlagesumme";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var Name = r.Get("VN_Name", "");
            var Provisionsart = r.Get("PROVART", "");
            var Betrag = r.Get("Netto", "");
            var Fondsname = r.Get("Fondsname", "");
            var WKN = r.Get("WKN", "");
            var ISIN = r.Get("ISIN", "");
            var Anlagesumme = r.Get("Anlagesumme", "");
            // The field order matches the header columns appended in GetFehlerHeader, so each
            // value lands under its own heading.
            Fehler($"{Nachricht};{Name};{Provisionsart};{Betrag};{WKN};{ISIN};{Fondsname};{Anlagesumme}");
        }

        public override VertraegeManager GetVertraegeManager()
        {
            return new VertrageManagerFonds(dtImport);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Rows sharing all four key values become one group; for example, two rows for the
            // same account, name, type and WKN with 12.50 and 7.50 give one group with Netto
            // 20.00, and dates of the bookings play no part in the key.
            return dtImport.AsEnumerable().GroupBy(r => new
            {
                PoliceNr = r["PoliceNr"],
                VN_Name = r["VN_Name"],
                PROVART = r["PROVART"],
                WKN = r["WKN"]
            }).Select(h => new MyGroupedData { Rows = h.ToList(), Netto = h.Sum(z => z.Get<decimal>("Netto")) });
        }
    }
}
