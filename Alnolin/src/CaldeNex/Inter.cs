/*
 * Reads an Inter commission file in the Windows-1252 code page and renames seven of its columns to
 * the shared names. It adds the policyholder, insured person and amount to each error line.
 * Grouping, type detection and normalization are left to the base class.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;

namespace CaldeNex
{
    public class Inter : ProvImporto
    {
        public Inter(string Importdatei) : base(Importdatei, "Inter Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // The right-hand names are the ones Fehler reads back, so renaming one here means
            // changing it there too.
            FelderMapping = new Dictionary<string, string>
            {
                { "ABR_ZT_VON", "Faelligkeit" },
                { "GESCHAEFTSFALL", "PROVART" },
                { "VERTRAGSNR", "PoliceNr" },
                { "VN_NAME", "VN_Name" },
                { "VP_NAME", "VP_Name" },
                { "BEG_AEDAT", "Beginn" },
                { "VERGUETUNG", "Netto" }
            };
        }

        public override string GetFehlerHeader()
        {
            // The three extra header columns line up one to one with the three values Fehler
            // appends, in the same order.
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string VN_Name = r.Get("VN_Name", "");
            string VP_Name = r.Get("VP_Name", "");
            string Betrag = r.Get("Netto", "");

            Fehler(Nachricht + ";" + VN_Name + ";" + VP_Name + ";" + Betrag);
        }
    }
}
