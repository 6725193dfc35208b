/*
 * Imports HDI commission data as Windows-1252. PrepareInput adds a positional header line, but the
 * first line of the file is kept. Normalize keeps only the "K" records that have a policy number,
 * rewrites hyphenated policy numbers, and fills an empty due date from the booking date. Errors
 * list the policyholder's surname, first name and amount.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class HDI : ProvImporto
    {
        public HDI(string Importdatei) : base(Importdatei, "HDI Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>() { { "InhaltK", "InhaltK" }, { "VN_Name", "VN_Name" }, { "VN_Vorname", "VN_Vorname" }, { "PoliceNr", "PoliceNr" }, { "Beginn", "Beginn" }, { "Netto", "Netto" }, { "Buchungsdatum", "Buchungsdatum" }, { "Faelligkeit", "Faelligkeit" }, { "PROVART", "PROVART" } };
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The names are placed by column position. Unlike the Gothaer and Helvetia imports, no
            // existing first row is removed before this header is added.
            string zeile = "InhaltK;;PoliceNr;;;VN_Name;VN_Vorname;;;;;;;;;;;;;;Beginn;;;;;;;;;;Netto;;;;;;;;;;;;;;;Buchungsdatum;;;Faelligkeit;;;;PROVART;;;;;;;;;";
            AddDummyHeaderZeile(Source, Encoding, zeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // Rows are kept only if InhaltK holds the string "K". Rows with an empty policy number
            // are removed next.
            dt.RemoveRows(r => !"K".Equals(r["InhaltK"]));
            dt.RemoveRows(r => String.IsNullOrEmpty(r["PoliceNr"].ToString()));
            foreach (DataRow r in dt.Rows)
            {
                string polNr = r["PoliceNr"].ToString();
                // Split returns one part more than there are hyphens, so 2 or 3 parts means one or
                // two hyphens. Numbers with more hyphens stay unchanged.
                int anzBindestriche = polNr.Split('-').Length;
                if (anzBindestriche == 2 || anzBindestriche == 3)
                {
                    int ersterBindestrich = polNr.IndexOf('-');
                    if (ersterBindestrich != -1)
                    {
                        // Example "12-0345-67": the "0" after the first hyphen goes, giving
                        // "12-345-67". The first hyphen goes, giving "12345-67". Then the rest is
                        // cut at the second hyphen, giving "12345".
                        if (polNr.Substring(ersterBindestrich + 1, 1) == "0")
                            polNr = polNr.Remove(ersterBindestrich + 1, 1);
                        polNr = polNr.Remove(ersterBindestrich, 1);
                        int zweiterBindestrich = polNr.IndexOf('-');
                        if (zweiterBindestrich != -1)
                        {
                            // Everything from the second hyphen on is cut.
                            polNr = polNr.Remove(zweiterBindestrich);
                        }
                        r["PoliceNr"] = polNr;
                    }
                }

                // If Buchungsdatum cannot be read, the row falls back to 1 January 1900, and that
                // value becomes the due date when Faelligkeit is empty.
                var buchungsdatum = r.Get<DateTime>("Buchungsdatum", new DateTime(1900, 1, 1));
                if (r["Faelligkeit"].ToString() == "")
                    r["Faelligkeit"] = buchungsdatum;
            }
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
