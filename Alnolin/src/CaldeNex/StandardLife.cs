/*
 * Imports a Standard Life commission file. Its base constructor call passes no encoding, unlike
 * the other imports. Normalize builds the commission type from the type code plus the amendment
 * reason, and removes rows with no value in ProvDaten. Grouping and type detection are left to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    public class StandardLife : ProvImporto
    {
        /// <summary>
        /// D_Nachtragsanlass keeps its own name so Normalize can read it, and D_Name1 becomes
        /// ProvDaten, which Normalize uses to decide which rows to keep.
        /// </summary>
        public StandardLife( string Importdatei) : base(Importdatei, "StandardLife Import Prov-Daten")
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "D_Name1", "ProvDaten" },
                { "D_PoliceNr", "PoliceNr" },
                { "D_VersNehmer", "VN_Name" },
                { "D_Provision", "Netto" },
                { "D_Faelligkeit", "Faelligkeit" },
                { "D_VersBeginn", "Beginn" },
                { "D_PTyp", "PROVART" },
                { "D_Nachtragsanlass", "D_Nachtragsanlass" }
            };
        }

        protected override void Normalize( DataTable dt)
        {
            base.Normalize(dt);
            foreach (DataRow r in dt.Rows)
                r["PROVART"] = r["PROVART"].ToString().Trim()+ r["D_Nachtragsanlass"].ToString().Trim();

            // Both DBNull and empty text give an empty string here, so such rows are dropped.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["ProvDaten"].ToString()));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string Betrag = r.Get("Netto", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + Betrag);
        }
    }
}
