/*
 * Collects new contract statuses in memory, each stamped with the same user name, and writes them
 * all in one call within the caller's transaction when Save runs; Add itself does not touch the
 * database.
 */
using System.Data.Common;
using System.Threading.Tasks;

namespace Alnolin.Abrechnung.Business
{
  public class StatusManager
  {
    public string Benutzername = "Abrechnung";

    public void Add(string Status, System.DateTime? AbDatum, string Bemerkung, decimal VertragsID)
      => NeueStatus.Add(new Vertrag.NeuerStatus() { Status = Status, AbDatum = AbDatum, Bemerkung = Bemerkung, Username = Benutzername, VertragsID = VertragsID });

    System.Collections.Generic.List<Vertrag.NeuerStatus> NeueStatus = new System.Collections.Generic.List<Vertrag.NeuerStatus>();
    internal async Task Save(DbConnection Connection, DbTransaction Transaction)
    {
      await Task.Run(() => Vertrag.StatusSetzen(Connection, Transaction, NeueStatus));
    }
  }
}
