/*
 * Imports Nuernberger commission data as Windows-1252 and reports the fixed identifier "5686".
 * Normalize drops rows without a policy number. NormalizeProv then merges the commission type with
 * the DYNAMIK value, strips zeros from health insurance policy numbers and negates every net
 * amount.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Nuernberger : ProvImporto
    {
        public override string BafinNr
        {
            get
            {
                return "5686";
            }
        }

        public Nuernberger(string Importdatei) : base(Importdatei, "Nuernberger Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "SPARTE", "Sparte" }, { "VSNR", "PoliceNr" }, { "VN_NAME", "VN_Name" }, { "VN_VORNAME", "VN_Vorname" }, { "VERTRAGSBEGINN", "Beginn" }, { "HAUPTFAELLIGKEIT", "Faelligkeit" }, { "PROVISIONSART", "PROVART" }, { "TEILPROVISION", "Netto" }, { "DYNAMIK", "DYNAMIK" } };
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            dt.RemoveRows(r => String.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            foreach (DataRow r in dt.Rows)
            {
                // The two values are joined with a space and trimmed, so an empty DYNAMIK leaves
                // the type alone. E.g. "AP" and "" give "AP".
                r["PROVART"] = $"{r["PROVART"]} {r["DYNAMIK"]}".Trim();
                // Leading zeros are stripped only when Sparte holds exactly the string
                // "Krankenversicherung".
                if (r["Sparte"].Equals("Krankenversicherung"))
                    r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart('0');

                // The sign flips, e.g. 12.50 becomes -12.50. A missing or unreadable amount
                // becomes 0.
                r["Netto"] = r.Get("Netto", 0m) * -1;
            }
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vNVor = r.Get("VN_Vorname", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + vNVor + ";" + p);
        }
    }
}
