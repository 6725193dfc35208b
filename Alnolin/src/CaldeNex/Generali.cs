/*
 * Imports Generali commission data as Windows-1252 and reports the fixed identifier "1139" through
 * BafinNr. After the base normalization, it reshapes the policy number only on rows whose column
 * 11 holds "l". Errors list the policyholder, the insured person and the amount.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Generali : ProvImporto
    {
        public override string BafinNr
        {
            get
            {
                return "1139";
            }
        }

        public Generali(string Importdatei) : base(Importdatei, "Generali Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "Kunde", "VN_Name" }, { "Versicherte Person", "VP_Name" }, { "VSNR", "PoliceNr" }, { "ProvArt", "PROVART" }, { "ProvCourt", "Netto" }, { "Fälligvon", "Faelligkeit" }, { "Laufzeitvon", "Beginn" } };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            for (int zeile = 0; zeile < dt.Rows.Count; zeile++)
            {
                // Only rows whose twelfth column (index 11) is "l" or "L" are changed; all other
                // policy numbers stay as read.
                if (dt.Rows[zeile][11].ToString().Equals("l", StringComparison.InvariantCultureIgnoreCase))
                {
                    string s = dt.Rows[zeile]["PoliceNr"].ToString().Trim();
                    // A leading "10" or "16" is cut off, then the last character. E.g.
                    // "1612345678" becomes "12345678" and then "1234567". A one-character number
                    // keeps its last character.
                    if (s.StartsWith("10") || s.StartsWith("16"))
                        s = s.ToString().Remove(0, 2);
                    if (s.Length > 1)
                        s = s.ToString().Remove(s.Length - 1, 1);
                    dt.Rows[zeile]["PoliceNr"] = s;
                }
            }
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vp = r.Get("VP_Name", "");
            string p = r.Get("Netto", "");
            Fehler(Nachricht + ";" + vn + ";" + vp + ";" + p);
        }
    }
}
