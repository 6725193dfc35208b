/*
 * Imports a Volkswohlbund file in the Windows-1252 code page. Normalize makes a cancellation
 * amount a negative net amount and strips leading zeros from policy numbers. It also rewrites
 * policyholder and insured-person names from the bracket form. Two groupings are provided: by
 * policy, start and basis, and a finer one for contracts that also uses person and postcode
 * fields.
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
    public class Volkswohlbund : ProvImporto
    {
        public override string BafinNr => "1099";

        public Volkswohlbund(string Importdatei) : base(Importdatei, "VWB Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // GUT and LAST both feed the amount: LAST arrives in Storno, which Normalize uses to
            // replace Netto.
            FelderMapping = new Dictionary<string, string>
            {
                { "VNR", "PoliceNr" },
                { "AART", "PROVART" },
                { "BEG", "Beginn" },
                { "GUT", "Netto" },
                { "LAST", "Storno" },
                { "IPZEDT", "Faelligkeit" },
                { "VP", "VP_Name" },
                { "VPGB", "VP_Geburtstag" },
                { "VN", "VN_Name" },
                { "VNGB", "VN_Geburtstag" },
                { "PLZ", "VN_PLZ" },
                { "PROV", "Wertungssumme" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                decimal storno = dt.Rows[i].Get("Storno", (decimal)0);
                // A Storno of 12.50 sets Netto to -12.50 and drops the GUT value. Zero, a negative
                // Storno or one that is missing (read as 0) keeps Netto as it is.
                dt.Rows[i]["Netto"] = storno > 0 ? (storno * -1) : dt.Rows[i]["Netto"];
            }

            foreach (DataRow r in dt.Rows)
            {
                // "000123" becomes "123", so policy numbers with and without leading zeros match;
                // a number made only of zeros becomes empty.
                r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart('0');
                r["VN_Name"] = TransferPersonFormat(r["VN_Name"].ToString());
                r["VP_Name"] = TransferPersonFormat(r["VP_Name"].ToString());
            }
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Wertungssumme is taken as it is, with no Math.Abs, so a positive and a negative
            // basis on the same policy and start date form separate groups.
            return from r in dtImport.AsEnumerable()
                      group r by new { P = r["PoliceNr"], B = r["Beginn"], WS = r["Wertungssumme"] }
                into g
                      select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }

        protected override IEnumerable<MyGroupedData> GetGroupedDataVertrag()
        {
            // Adding persons, birth dates and postcode means one policy and start date with two
            // different insured persons gives two groups here, but one in GetGroupedData.
            return from r in dtImport.AsEnumerable()
                      group r by new { P = r["PoliceNr"], B = r["Beginn"], V = r["VP_Name"], VGB = r["VP_Geburtstag"], N = r["VN_Name"], NGB = r["VN_Geburtstag"], NPLZ = r["VN_PLZ"], WS = r["Wertungssumme"] }
                into g
                      select new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) };
        }

        private string TransferPersonFormat(string name)
        {
            string NewName = "";
            // The text after '(' is taken up to one character before the end, so ')' is expected
            // last: "Nachname (Vorname)" gives "Vorname Nachname " with the trailing space kept. A
            // name without both brackets becomes an empty string.
            if (name.Contains('(') && name.Contains(')'))
                NewName = name.Substring(name.IndexOf('(') + 1, name.Length - name.IndexOf('(') - 2) + " " + name.Substring(0, name.IndexOf('('));
            return NewName;
        }

        public override string GetFehlerHeader()
        {
            // The three added columns match the order Fehler appends: policyholder, insured
            // person, amount.
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string VP_Name = r.Get("VP_Name", "");
            string Betrag = r.Get("Netto", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + VP_Name + ";" + Betrag);
        }
    }
}
