/*
 * Reads ConceptIF commission data as Windows-1252. Most column names already match the internal
 * ones, and only "Kunde" is renamed. Normalize adds nothing to the base step, and errors are
 * reported with the policyholder and the amount.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class ConceptIF : ProvImporto
    {
        public ConceptIF(string Importdatei) : base(Importdatei, "ConceptIF Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Identity pairs keep these columns under their own names; only "Kunde" becomes
            // VN_Name.
            FelderMapping = new Dictionary<string, string>() { { "PoliceNr", "PoliceNr" }, { "Kunde", "VN_Name" }, { "Faelligkeit", "Faelligkeit" }, { "Beginn", "Beginn" }, { "Netto", "Netto" }};
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + p);
        }


    }
}
