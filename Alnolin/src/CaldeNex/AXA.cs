/*
 * Reads AXA commission files whose first line is replaced by a fixed positional header, then
 * cleans and signs the amounts before grouping them. PrepareInput supplies the column names,
 * Normalize and NormalizeProv drop rows without a policy number, placeholder rows and rows of
 * record type S, and NormalizeProv folds the cancellation reserve into Netto. GetGroupedData sums
 * Netto per policy, commission type, due date and Wertungssumme, while GetFehlerHeader and Fehler
 * keep error lines in the same three-column layout.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für AXA
    /// </summary>
    public class AXA : ProvImporto
    {
        #region Konstruktor
        public AXA(string Importdatei) : base(Importdatei, "AXA Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Keys and values are identical because the header written in PrepareInput already
            // uses the target names; StornoRes, SBuchungsart and Wertungssumme are used later by
            // their header names without a mapping entry.
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"DatensatzArt" ,       "DatensatzArt"},
                                    {"Buchungsdatum" ,      "Buchungsdatum"},
                                    {"Faelligkeit" ,        "Faelligkeit"},
                                    {"PoliceNr" ,           "PoliceNr"},
                                    {"Sparte" ,             "Sparte"},
                                    {"PROVART" ,            "PROVART"},
                                    {"Netto" ,              "Netto"},
                                    {"Buchungsart" ,        "Buchungsart"},
                                    {"VN_Name" ,            "VN_Name"},
                            };
        }
        #endregion

        #region Hilfsmethoden
        public override string BafinNr { get { return "5515"; } }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            RemoveFirstRow(Source, Encoding);
			// Each semicolon marks a column position and empty fields leave that position unnamed;
			// the names must stay at these positions, since NormalizeProv and GetGroupedData read
			// StornoRes, SBuchungsart and Wertungssumme by name.
			var header = "DatensatzArt;;;;;;;;Buchungsdatum;Faelligkeit;PoliceNr;;;;Sparte;;;PROVART;Wertungssumme;;;;Netto;Buchungsart;;;;StornoRes;SBuchungsart;;;;;VN_Name;;;;;";
            AddDummyHeaderZeile(Source, Encoding, header);
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            // Rows whose Sparte is the literal run of eight asterisks and rows of record type S
            // are removed before any amount in this method is converted.
            dt.RemoveRows(r => "********".Equals(r["Sparte"]));
            dt.RemoveRows(r => "S".Equals(r["DatensatzArt"]));
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
            // Rows are updated in place; Buchungsart S, compared after upper-casing, negates
            // Netto, and Convert.ToDecimal parses the text with the current culture, throwing on
            // an empty or non-numeric amount.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A blank due date falls back to the booking date; when both are blank the row
                // keeps its empty Faelligkeit.
                if (dt.Rows[i]["Faelligkeit"].ToString().Trim().Length == 0 && dt.Rows[i]["Buchungsdatum"].ToString().Trim().Length > 0)
                    dt.Rows[i]["Faelligkeit"] = dt.Rows[i]["Buchungsdatum"];
                //Buchungsart und Stuwa-Buchungsart beachten
                if ("S".Equals(dt.Rows[i]["Buchungsart"].ToString().ToUpperInvariant()))
                    dt.Rows[i]["Netto"] = System.Convert.ToDecimal(dt.Rows[i]["Netto"].ToString()) * -1;

                // SBuchungsart S negates StornoRes the same way before it is added. Example: Netto
                // 100 with Buchungsart s becomes -100, StornoRes 20 with SBuchungsart H stays 20,
                // so Netto ends as -80.
                if ("S".Equals(dt.Rows[i]["SBuchungsart"].ToString().ToUpperInvariant()))
                    dt.Rows[i]["StornoRes"] = System.Convert.ToDecimal(dt.Rows[i]["StornoRes"].ToString()) * -1;
                //Provision + Stuwa müssen vorzeichenrichtig verrechnet werden
                dt.Rows[i]["Netto"] = System.Convert.ToDecimal(dt.Rows[i]["Netto"]) + dt.Rows[i].Get<decimal>("StornoRes");
            }
        }
        /// <summary>
        /// The three appended names match, in order, the three values Fehler writes after the
        /// message.
        /// </summary>
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Provisionsart;Versicherungsnehmer;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            Fehler(Nachricht + ";" + r.Get("PROVART") + ";" + r.Get<string>("VN_Name") + ";" + r.Get<string>("Netto"));
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Rows sharing policy number, commission type, due date and Wertungssumme form one
            // group; the anonymous key compares each field with Equals, so values that differ in
            // type or text form fall into separate groups. Netto is the sum of the group's amounts
            // read as decimal.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], a = r["PROVART"], d = r["Faelligkeit"], e = r["Wertungssumme"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion
    }
}
