/*
 * Reads the IDs of customers flagged SGIgnorieren=1 once, in the constructor, and answers whether
 * a given customer ID is among them.
 */
using NORDEREN.DB;
using System.Collections.Generic;
using System.Data.Common;

namespace Alnolin.Abrechnung.Business
{
  public class KundenIgnorierKlasse
  {
    List<decimal> IgnoreIDs;
    public KundenIgnorierKlasse(DbConnection Connection)
    {
      string strSql = "SELECT k.ID FROM Kunden k WHERE k.SGIgnorieren=1";
      IgnoreIDs = Connection.ExecuteList<decimal>(strSql);
    }
    public bool IsIgnore(decimal KundenID) => IgnoreIDs.Contains(KundenID);
  }
}
