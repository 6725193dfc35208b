/*
 * Maps Degenia commission export columns, including contract start and the customer's last and
 * first name, onto the shared field names, while grouping and normalizing come from the base
 * importer. Error lines add last name, first name and amount.
 */
using System.Collections.Generic;
using System.Data;
using NORDEREN.DB;

namespace CaldeNex
{
    public class Degenia : ProvImporto
    {
        public Degenia(string Importdatei) : base(Importdatei, "Degenia Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "vertragsnummer", "PoliceNr" },
                { "buchungstext1", "PROVART" },
                { "abrechnungszeitraum_von", "Faelligkeit" },
                { "provision_betrag", "Netto" },
                { "vertragsbeginn", "Beginn" },
                { "kunde_name", "VN_Name" },
                { "kunde_vorname", "VN_Vorname" }
            };
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get("VN_Name", "");
            var VN_Vorname = r.Get("VN_Vorname", "");
            var Betrag = r.Get("Netto", "");
            // The semicolon-separated values follow the same order as the header columns added in
            // GetFehlerHeader.
            Fehler($"{Nachricht};{VN_Name};{VN_Vorname};{Betrag}");
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }
    }
}
