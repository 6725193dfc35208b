/*
 * Imports Janitos commission files by mapping their named columns, using the Erhebung von column
 * as Faelligkeit and Abrechnungsbetrag as Netto, and sums amounts per policy, commission type and
 * due date.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für Janitos
    /// </summary>
    public class Janitos : ProvImporto
    {
        #region Konstruktor
        public Janitos(string Importdatei) : base(Importdatei, "Janitos Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"Erhebung von"      ,"Faelligkeit"},
                                    {"Vertragsnummer"    ,"PoliceNr"},
                                    {"Abrechnungsbetrag" ,"Netto"},
                                    {"Name 1"            ,"VN_Name"},
                                    {"Vorname"           ,"VN_Vorname"},
                            };
        }
        #endregion

        #region Hilfsmethoden
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Each group holds every row with the same policy number, commission type and due
            // date, and its Netto is the sum of the rows' Netto read as decimal; unlike the AXA
            // imports, Wertungssumme takes no part in the key.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], a = r["PROVART"], d = r["Faelligkeit"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion

    }
}
