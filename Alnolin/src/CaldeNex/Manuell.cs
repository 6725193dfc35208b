/*
 * Imports a hand-made commission file whose column names already match the shared names, so the
 * mapping keeps every name unchanged. The commission type is taken as written instead of being
 * detected. Rows without a policy number are dropped after the base normalization, and error lines
 * carry name, first name, premium and line of business.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    public class Manuell : ProvImporto
    {
        public Manuell(string Importdatei) : base(Importdatei, "Manuell Import Prov-Daten",
            Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "PoliceNr", "PoliceNr" },
                { "PROVART", "PROVART" },
                { "Faelligkeit", "Faelligkeit" },
                { "Netto", "Netto" },
                { "Beginn", "Beginn" },
                { "Name", "Name" },
                { "Vorname", "Vorname" },
                { "Beitrag", "Beitrag" },
                { "Sparte", "Sparte" }
            };
        }

        public override string GetFehlerHeader()
        {
            // Keep these four columns in the order name, first name, premium, line of business, as
            // Fehler writes them.
            return base.GetFehlerHeader() + ";Name;Vorname;Beitrag;Sparte";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string name = r.Get("Name", "");
            string vorname = r.Get("Vorname", "");
            string beitrag = r.Get("Beitrag", "");
            string sparte = r.Get("Sparte", "");

            Fehler(Nachricht + ";" + name + ";" + vorname + ";" + beitrag + ";" + sparte);
        }

        /// <summary>
        /// The PROVART cell is returned exactly as written, with no lookup; a missing value gives
        /// an empty string.
        /// </summary>
        public override string ErkenneProvisionsart(DataRow r)
        {
            return r.Get("PROVART", "");
        }


        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // DBNull turns into an empty string through ToString, so both empty and null policy
            // numbers remove the row.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }
    }
}
