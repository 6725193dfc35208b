/*
 * Imports PrismaLife commission files, mapping contract number, commission, policyholder name,
 * start date and main code to the common names. PrepareInput adds a Faelligkeit column to the
 * source file that no mapping fills, and GetGroupedData groups by policy and start date.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für PrismaLife
    /// </summary>
    public class PrismaLife : ProvImporto
    {
        #region Konstruktor
        public PrismaLife(string Importdatei) : base(Importdatei, "PrismaLife Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"Vertragsnummer" , "PoliceNr"},
                                    {"Provision" , "Netto"},
                                    {"VN Name"   , "VN_Name"},
                                    {"Beginn"      , "Beginn"},
                                    {"Hauptcode"   , "PROVART"},
                            };
        }
        #endregion

        #region Hilfsmethoden

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // Runs after the base preparation, so the column is added to the file as the base left
            // it.
            AddColumns(Source, Encoding, new List<string>() { "Faelligkeit" });
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Commission type is not in the key, so all codes for one policy and start date sum
            // into one Netto, e.g. 50 and -20 give 30.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], d = r["Beginn"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion

    }
}
