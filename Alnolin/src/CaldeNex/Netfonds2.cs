/*
 * Imports the second Netfonds format in the Windows-1252 code page, using the same column mapping
 * and the same Normalize steps as the first. It has no type detection of its own. Rows are grouped
 * only by depot and commission type, so all funds of one depot are summed together.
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
    public class Netfonds2 : ProvImporto
    {
        /// <summary>
        /// The fixed text is passed on as the Username argument of the two-argument constructor.
        /// </summary>
        public Netfonds2( string Importdatei) : this(Importdatei, "Netfonds2 Import Prov-Daten")
        {
        }

        public Netfonds2( string Importdatei, string Username) : base(Importdatei, Username,
            Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "Depotnummer", "PoliceNr" },
                { "Transaktionsdatum", "Faelligkeit" },
                { "Provisionsart", "PROVART" },
                { "Provision(Netto) (Euro)", "Netto" },
                { "Kunde Nachname", "VN_Name" },
                { "Kunde Vorname", "VN_Vorname" },
                { "Fondsname", "Fondsname" },
                { "WKN", "WKN" },
                { "ISIN", "ISIN" },
                { "Bewertungsbasis", "Beitrag" },
                { "Eigen/Overhead", "EigenOverhead" }
            };
        }

        protected override void Normalize( DataTable dt)
        {
            base.Normalize(dt);

            // The names are gathered in a list and removed after the loop, since removing while
            // enumerating Columns would change the collection in use.
            List<string> Entfernende = new List<string>();
            foreach (DataColumn col in dtImport.Columns)
                if (!FelderMapping.ContainsValue(col.ColumnName))
                    Entfernende.Add(col.ColumnName);


            // The basis must be in German format: "2.500,00" becomes "2500.00". Beitrag is among
            // the mapped values, so the removal below leaves it in place.
            foreach (DataRow r in dtImport.Rows)
                r["Beitrag"] = r["Beitrag"].ToString().Replace(".", "").Replace(",", ".");

            foreach (string Entferne in Entfernende)
                dtImport.Columns.Remove(Entferne);
        }

        public override string GetFehlerHeader()
        {
            // These seven columns follow the order of the values Fehler appends.
            return base.GetFehlerHeader() + ";Name;Vorname;Provisionsart;Betrag;WKN;Fondsname;Beitrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string VN_Vorname = r.Get("VN_Vorname", "");
            string StrArt = r.Get("PROVART", "");
            string Betrag = r.Get("Netto", "");
            string Fondsname = r.Get("Fondsname", "");
            string WKN = r.Get("WKN", "");
            string fBeitrag = r.Get("Beitrag", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + VN_Vorname + ";" + StrArt + ";" + Betrag + ";" + WKN + ";" +
                   Fondsname + ";" + fBeitrag);
        }

       
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // There is no WKN in the key: two rows for fund A and fund B in one depot with type
            // "AP" and Netto 10 and 5 form one group with Netto 15.
            return from r in dtImport.AsEnumerable()
                group r by new { P = r["PoliceNr"], A = r["PROVART"] }
                into g
                select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }
    }
}
