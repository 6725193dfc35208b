/*
 * Imports FriendsProvident commission files, mapping named columns to the common names with
 * Änderung as due date and Courtage as amount. NormalizeProv gives AC commissions of type Dyn
 * their own commission type ACDyn, and error lines carry policyholder, insured person and amount.
 */
using System.Data;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für FriendsProvident
    /// </summary>
    public class FriendsProvident : ProvImporto
    {
        public FriendsProvident(string Importdatei) : base(Importdatei, "FriendsProvident Import Prov", Encoding.GetEncoding(1252))
        {
            FelderMapping = new System.Collections.Generic.Dictionary<string, string>()
                                {
                                    {"Art" ,            "PROVART"},
                                    {"VN" ,             "VN_Name"},
                                    {"VP" ,             "VP_Name"},
                                    {"VS-Nr." ,         "PoliceNr"},
                                    {"Beginn" ,         "Beginn"},
                                    {"Änderung" ,       "Faelligkeit"},
                                    {"Courtage" ,       "Netto"}
                                };
        }

        #region Hilfsmethoden
        protected override void Normalize(DataTable dt)
        {
            // Only the base normalization runs; no rows are filtered here.
            base.Normalize(dt);
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Typ is read by its source name, as no mapping entry covers it; the comparison
                // ignores case, so dyn or DYN also match, while PROVART must equal AC exactly.
                if (dt.Rows[i]["PROVART"].ToString() == "AC" 
                    && dt.Rows[i]["Typ"].ToString().Equals("Dyn", System.StringComparison.InvariantCultureIgnoreCase))
                    dt.Rows[i]["PROVART"] = "ACDyn";
            }
        }


        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            // VP_Name comes from the VP column and fills the second slot despite the local name
            // vorname; the order matches GetFehlerHeader.
            string name = r.Get<string>("VN_Name");
            string vorname = r.Get<string>("VP_Name");
            string betrag = r.Get<string>("Netto");
            Fehler(Nachricht + ";" + name + ";" + vorname + ";" + betrag);
        }
        #endregion
    }
}
