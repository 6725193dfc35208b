/*
 * Reads every client in one query and keeps three lookups from it: main account per client, the
 * ZufuehrerVorgesetzt flag per client, and the list of clients with ProvFuerAusgeschiedene set.
 * The data is not refreshed after construction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ConnectionManager = Alnolin.DBSpecial.Helper.ConnectionManager;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
  public class MandantenManager : BaseManager
  {
    Dictionary<decimal, decimal> Hauptkonten;
    public readonly Dictionary<decimal, bool> ZufuehrerVorgesetzt;
    readonly List<decimal> ExProv;

    public MandantenManager(DataManager dm) : base(dm)
    {
      // A missing main account comes back as -1, so Hauptkonten never holds null.
      string sql = @"SELECT ID, IsNull(Hauptkonto, -1), ZufuehrerVorgesetzt, ProvFuerAusgeschiedene FROM Mandanten";
      using (var cnn = ConnectionManager.GetConnection())
      {
        DataTable t = cnn.Fill(sql);
        Hauptkonten = t.AsDictionary<decimal, decimal>(c0: 0, c1: 1);
        ZufuehrerVorgesetzt = t.AsDictionary<decimal, bool>(c0: 0, c1: 2);
        Dictionary<decimal, bool> ProvExMandanten = t.AsDictionary<decimal, bool>(c0: 0, c1: 3);
        // Only clients whose flag is true are kept, so ZahltProvAnAusgeschiedene is false for
        // unknown IDs.
        ExProv = ProvExMandanten.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
      }

    }

    /// <summary>
    /// Throws KeyNotFoundException for an ID not in Mandanten, and returns -1 for a client without
    /// a main account.
    /// </summary>
    public decimal HauptkontoFor(decimal MandantenId) => Hauptkonten[MandantenId];
    /// <summary>
    /// Distinct values across all clients; -1 is included if any client lacks a main account.
    /// </summary>
    public List<decimal> AlleHauptkonten { get => Hauptkonten.Values.Distinct().ToList(); }
    public bool ZahltProvAnAusgeschiedene(decimal MandantenId) => ExProv.Contains(MandantenId);
  }
}
