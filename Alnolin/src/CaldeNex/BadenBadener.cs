/*
 * Sets up the BadenBadener commission import: the constructor reads the file as Windows-1252 and
 * renames its columns to the internal names. The error pair adds the policyholder's surname, first
 * name and net amount to each error line.
 */
using NORDEREN.DB;
using NORDEREN.Sys;

using System.Collections.Generic;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class BadenBadener : ProvImporto
    {
        public BadenBadener(string Importdatei) : base(Importdatei, "BadenBadener Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Keys are the file's column headers and values are the internal column names that
            // later steps and the error output read.
            FelderMapping = new Dictionary<string, string>() { { "Policennr", "PoliceNr" }, { "Name VN", "VN_Name" }, { "Vorname VN", "VN_Vorname" }, { "Vertragsbeginn", "Beginn" }, { "Zeitraum von", "Faelligkeit" }, { "Abrechnungsbetrag", "Netto" } };
        }

        public override string GetFehlerHeader()
        {
            // The appended columns must stay in the same order as the values Fehler joins below.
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
