/*
 * Reads an HKD commission file into the common import pipeline. PrepareInput drops the file's
 * first line and writes a fixed header whose names equal the mapping keys, so the constructor's
 * mapping can find each column. The company id is fixed rather than taken from the base class.
 * Error lines carry the holder's name, first name and amount, in the order declared by
 * GetFehlerHeader.
 */
using System.Collections.Generic;
using System.Data;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für HKD
    /// </summary>
    public class HaftpflichtkasseDarmstadt : ProvImporto
    {

        public HaftpflichtkasseDarmstadt(string Importdatei) : base(Importdatei, "HKD Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
        {
            // The keys match the names in the header written by PrepareInput, so a name changed in
            // one place must be changed in the other.
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"PoliceNr" ,           "PoliceNr"},
                                    {"VN_Name" ,            "VN_Name"},
                                    {"VN_Vorname" ,         "VN_Vorname"},
                                    {"VN_Plz" ,             "VN_Plz"},
                                    {"Faelligkeit" ,        "Faelligkeit"},
                                    {"Beginn" ,             "Beginn"},
                                    {"Netto" ,              "Netto"}

                                };
        }

        #region Hilfsmethoden
        public override decimal? GesellschaftID
        {
            get
            {
                // A fixed company id is returned for HKD instead of the base value.
                return 15910;
            }
        }
        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The base preparation runs first, and the header is written only after the original
            // first line has been removed.
            RemoveFirstRow(Source, Encoding);
            // The first column and the unnamed columns stay empty in the header, so only the named
            // positions are mapped.
            string h = ";PoliceNr;;VN_Name;VN_Vorname;VN_Plz;;;;;;Faelligkeit;;Beginn;;Netto;;;;;;";
            AddDummyHeaderZeile(Source, Encoding, h);
        }

        public override string GetFehlerHeader()
        {
            // These three columns must stay in the same order as the values that Fehler appends.
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string name = r.Get<string>("VN_Name");
            string vorname = r.Get<string>("VN_Vorname");
            string betrag = r.Get<string>("Netto");
            Fehler(Nachricht + ";" + name + ";" + vorname + ";" + betrag);
        }
        #endregion
    }
}
