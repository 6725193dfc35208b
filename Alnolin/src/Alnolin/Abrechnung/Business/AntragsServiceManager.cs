/*
 * Loads the contract IDs that have open follow-up rows of the group 'AS' and answers, per contract
 * ID, whether one exists. The lookup is filled once in the constructor and is not refreshed, so
 * the indexer reflects the database state at construction.
 */
using System.Collections.Generic;
using System.Linq;
using ConnectionManager = Alnolin.DBSpecial.Helper.ConnectionManager;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
  public class AntragsServiceManager : BaseManager
  {
    List<decimal> VertraegeMitAntragsservices;

    public AntragsServiceManager(DataManager dm) : base(dm) => VertraegeMitAntragsservices = LoadOffeneAntragsservices();

    List<decimal> LoadOffeneAntragsservices()
    {
      // Open means dated today or earlier, with no completion date and NurInfo not set; the IN
      // clause limits rows to the subquery text from dm.SelectVidsSql.
      string sql = @"SELECT n.Vertraege FROM
  Nacharbeiten n INNER JOIN Betreuungsgrund b ON b.Grund=n.Grund
WHERE
  Datum <= GETDATE() AND b.Gruppe = 'AS' AND
  Erledigtdatum IS NULL AND IsNull(NurInfo, 0) = 0 AND
  n.Vertraege IN (" + dm.SelectVidsSql + ")";
      using (var cnn = ConnectionManager.GetConnection())
      {
        return cnn.ExecuteList<decimal>(sql);
      }
    }

    public bool this[decimal VertragsID] => VertraegeMitAntragsservices.Contains(VertragsID);
  }
}
