/*
 * Imports KS Auxilia commission files and derives the due date from the billing month. Normalize
 * adds an empty Faelligkeit column and drops rows without a policy number; NormalizeProv then
 * fills that column with the first day of the month given in ABRECHNUNGSMONAT.
 */
using System.Data;
using System.Text;
using NORDEREN.DB;
using NORDEREN.Sys;
namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für KSAuxilia
    /// </summary>
    public class KSAuxilia : ProvImporto
    {
        #region Konstruktor
        public KSAuxilia(string Importdatei) : base(Importdatei, "KS Auxilia Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new System.Collections.Generic.Dictionary<string, string>()
                                {
                                    {"ABRECHNUNGSMONAT","ABRECHNUNGSMONAT"},
                                    {"MNR","PoliceNr"},
                                    {"PROVISION_ART","PROVART"},
                                    {"PROVISION_BETRAG","Netto"},
                                    {"VERTRAG_BEGINN","Beginn"},
                            };
        }
        #endregion

        #region Hilfsmethoden

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // The mapping produces no Faelligkeit, so the column is created here for NormalizeProv
            // to fill.
            dt.Columns.Add(new DataColumn("Faelligkeit"));
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // After Filter is applied with the apostrophe, the text is split at dots with
                // month first and year second: 03.2024 gives 1 March 2024. Without a dot tok[1]
                // throws IndexOutOfRangeException, and non-numeric parts make Convert.ToInt16
                // throw.
                string d = dt.Rows[i]["ABRECHNUNGSMONAT"].ToString().Filter(new[] { '\'' }, false);
                string[] tok = d.Split('.');
                dt.Rows[i]["Faelligkeit"] = new System.DateTime(System.Convert.ToInt16(tok[1]), System.Convert.ToInt16(tok[0]), 1);
            }
        }
        #endregion

    }
}
