using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für die Universa
    /// </summary>
    public class Universa : ProvImporto
    {
        #region Konstruktor
        public Universa(string Importdatei) : base(Importdatei, "Universa Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                                {
                                   {"VSNR"               , "PoliceNr"},
                                   {"MK_PROVISIONSART" , "PROVART"},
                                   {"PROV_BTR"     , "Netto"},
                                   {"VN_NAME"       , "VN_Name"},
                                   {"VN_VORNAME"     , "VN_Vorname"},
                            };
        }
        #endregion
        #region Hilfsmethoden

        /// <summary>
        /// Grouping is by contract only, so all amounts for a policy and commission type in one file
        /// collapse into a single sum.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion

    }
}
