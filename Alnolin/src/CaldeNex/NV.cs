/*
 * Maps NV commission export columns onto the shared field names, with the source "VON" as contract
 * start and FAELLIGKEIT as the due date; all processing comes from the base importer.
 */
using System.Collections.Generic;
using NORDEREN.DB;

namespace CaldeNex
{
    public class NV : ProvImporto
    {
        public NV(string Importdatei) : base(Importdatei, "NV Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>
            {
                { "POLICEN_NR", "PoliceNr" },
                { "ART", "PROVART" },
                { "FAELLIGKEIT", "Faelligkeit" },
                { "PROVISION", "Netto" },
                { "VON", "Beginn" }
            };
        }
    }
}
