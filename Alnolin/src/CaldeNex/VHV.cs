/*
 * Imports VHV commission files. PrepareInput strips a four-line preamble, Normalize applies
 * ReplaceTrim to two columns by position and drops rows with an empty policy number, and
 * NormalizeProv drops rows with no commission type or an empty first column. Error lines carry
 * policyholder name, first name and amount.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für die VHV
    /// </summary>
    public class VHV : ProvImporto
    {
        /// <summary>
        /// Fixed identifier returned for every VHV import.
        /// </summary>
        public override string BafinNr { get { return "5862"; } }
        #region Konstruktor
        public VHV(string Importdatei) : base(Importdatei, "VHV Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                            {
                                {"Vers.Schein-Nr."      , "PoliceNr"},
                                {"Bu - Datum" , "Faelligkeit"},
                                {"Datum von"     , "Beginn"},
                                {"Prov.Betrag"     , "Netto"},
                                {"Name 1"     , "VN_Name"},
                                {"Name 2"   , "VN_Vorname"},
                                {"B-A"   , "PROVART"},
                            };
        }
        #endregion
        #region Methoden
        /// <summary>
        /// Den Vorspann aus der Importdatei entfernen
        /// </summary>
        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The whole file is read, lines from index 4 on are copied and the file is
            // overwritten, so a 10-line file keeps 6. With fewer than four lines the array size is
            // negative and the allocation throws.
            string[] all = File.ReadAllLines(Source, Encoding);
            string[] res = new string[all.Length - 4];
            for (int i = 4; i < all.Length; i++)
            {
                res[i - 4] = all[i];
            }
            File.WriteAllLines(Source, res, Encoding);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // Columns are addressed by index 1 and 13, so the source column order must stay fixed.
            ReplaceTrim(dt, 1);
            ReplaceTrim(dt, 13);

            // Only an empty string value matches; a DBNull PoliceNr is not removed by this check.
            dt.RemoveRows(r => "".Equals(r["PoliceNr"]));
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);

            // Both checks use ToString, so DBNull in PROVART or the first column counts as empty
            // and the row is removed.
            dt.RemoveRows(r => "".Equals(r["PROVART"].ToString()));
            dt.RemoveRows(r => "".Equals(r[0].ToString()));
        }
        #endregion

        #region Metoden
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            // Values follow the message in the order of GetFehlerHeader: name, first name, amount.
            string name = r.Get<string>("VN_Name");
            string vorname = r.Get<string>("VN_Vorname");
            string betrag = r.Get<string>("Netto");
            Fehler(Nachricht + ";" + name + ";" + vorname + ";" + betrag);
        }
        #endregion

    }
}
