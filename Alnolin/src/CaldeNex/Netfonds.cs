/*
 * Imports a Netfonds fund commission file in the Windows-1252 code page. Normalize keeps only the
 * mapped columns and turns the German-formatted valuation basis into dot-decimal text. Type
 * detection splits the combined type "EAP/LAP" using fields of the fund contract that
 * CreateVertrag supplies. Rows are grouped per depot, type and WKN, and a Netfonds-specific
 * contract manager is built on the same imported table.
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
    public class Netfonds : ProvImporto
    {
        /// <summary>
        /// The fixed text is passed on as the Username argument of the two-argument constructor.
        /// </summary>
        public Netfonds( string Importdatei) : this(Importdatei, "Netfonds Import Prov-Daten")
        {
        }

        public Netfonds( string Importdatei, string Username) : base(Importdatei, Username,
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

            // Column names are collected first and removed only after the loop, because removing
            // inside the foreach would change the collection being enumerated.
            List<string> Entfernende = new List<string>();
            foreach (DataColumn col in dtImport.Columns)
                if (!FelderMapping.ContainsValue(col.ColumnName))
                    Entfernende.Add(col.ColumnName);


            // The basis is expected in German format: "1.234,56" loses the thousands dot and gets
            // a dot for the comma, giving "1234.56". Beitrag is a mapped value, so this column
            // survives the removal below.
            foreach (DataRow r in dtImport.Rows)
                r["Beitrag"] = r["Beitrag"].ToString().Replace(".", "").Replace(",", ".");

            foreach (string Entferne in Entfernende)
                dtImport.Columns.Remove(Entferne);
        }

        public override string ErkenneProvisionsart(DataRow r)
        {
            // The base result is kept unless the row's Vertrag value is a VertragFond and the base
            // result is exactly "EAP/LAP".
            string provisionsart = base.ErkenneProvisionsart(r);
            if (r["Vertrag"] is VertragFond v && provisionsart == "EAP/LAP")
                switch (v.ProvisionsartZurErkennung.ToLowerInvariant())
                {
                    case "abschlussprovision":
                        // For an "Abschlussprovision" contract, EAP needs both a status group
                        // other than "vertrag" (any case) and Zahlweise "E" (any case); a status
                        // of "Vertrag" or any other Zahlweise gives LAP.
                        provisionsart = !v.StatusGruppe.ToLowerInvariant().Equals("vertrag") && v.Zahlweise.ToUpperInvariant() == "E"
                            ? "EAP"
                            : "LAP";
                        break;
                }

            return provisionsart;
        }

        public override Vertrag CreateVertrag()
        {
            // The VertragFond returned here is the type ErkenneProvisionsart tests the row's
            // Vertrag value against.
            return new VertragFond();
        }

        public override string GetFehlerHeader()
        {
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

        public override VertraegeManager GetVertraegeManager()
        {
            // The manager is built on dtImport, the table Normalize has already reduced to the
            // mapped columns.
            VertraegeManager vertraegeManager = new VertrageManagerNetfonds(dtImport);
            return vertraegeManager;
        }
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // WKN in the key keeps two funds in one depot with the same type apart, so their Netto
            // amounts are summed separately.
            return from r in dtImport.AsEnumerable()
                group r by new { P = r["PoliceNr"], A = r["PROVART"], W = r["WKN"] }
                into g
                select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }

    }
}
