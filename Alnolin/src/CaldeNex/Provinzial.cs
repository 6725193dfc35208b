/*
 * Imports Provinzial commission files, mapping calculation date, policy number, type, amount and
 * customer name to the common names. PrepareInput adjusts the top of the raw file before it is
 * read, and GetGroupedData sums Netto per policy and due date.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using NORDEREN.DB;

namespace CaldeNex
{
    /// <summary>
    /// Prov Importer für die Provinzial
    /// </summary>
    public class Provinzial : ProvImporto
    {
        #region Konstruktor
        public Provinzial(string Importdatei) : base(Importdatei, "Provinzial Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
                                {
                                    {"Datum der Berechnung", "Faelligkeit"},
                                    {"Versicherungsnummer", "PoliceNr"},
                                    {"Art", "PROVART"},
                                    {"Provisionsbetrag", "Netto"},
                                    {"Kundenname", "VN_Name"}
                            };
        }
        #endregion

        #region Hilfsmethoden

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // Order matters: the first line is removed before AddSemikolonFirstRow works on the
            // new first line.
            RemoveFirstRow(Source,Encoding );
            AddSemikolonFirstRow(Source, Encoding);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // PROVART is not in the key, so different commission types for the same policy and
            // date add up to one amount.
            return dtImport.AsEnumerable().GroupBy(r => new { id = r["PoliceNr"], d = r["Faelligkeit"] })
                .Select(g => new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                });
        }
        #endregion

    }
}
