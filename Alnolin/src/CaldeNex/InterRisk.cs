/*
 * Reads an InterRisk commission file whose own header line is kept as it is. The constructor maps
 * those column titles onto the common fields, so the mapping keys must match the file's titles
 * exactly. Error lines add the holder's name, first name and amount after the base error text.
 */
using System.Data;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für Interrisk
    /// </summary>
    public class InterRisk : ProvImporto
    {

        /// <summary>
        /// No BaFin number is given for InterRisk.
        /// </summary>
        public override string BafinNr { get { return null; } }
        #region Konstruktor
        /// <summary>
        /// No preamble handling is done here; the file header is used as it is.
        /// </summary>
        public InterRisk(string Importdatei) : base(Importdatei, "InterRisk Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // The billing date is used as the due date, and the booking note is used as the
            // commission type.
            FelderMapping = new System.Collections.Generic.Dictionary<string, string>()
                                {
                                    {"Abrechnungsdatum",        "Faelligkeit"},
                                    {"Vertragsnummer",          "PoliceNr"},
                                    {"Name VN",                 "VN_Name"},
                                    {"Vorname VN",              "VN_Vorname"},
                                    {"Zeitraum Erhebung von",   "Beginn"},
                                    {"Provisionsbetrag",        "Netto"},
                                    {"Buchungsvermerk",         "PROVART"},
                                };
        }
        #endregion

        #region Methoden
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        /// <summary>
        /// The values are appended in the same order as the columns that GetFehlerHeader adds.
        /// </summary>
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
