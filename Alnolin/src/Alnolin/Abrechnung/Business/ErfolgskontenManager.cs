/*
 * Builds, per client ID, the array of employee IDs whose additional attribute 'Erfolgskonto' has
 * the client's number as its value and whose membership at that client includes today. The data is
 * loaded once in the constructor, and the indexer only reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Collections;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
  public class ErfolgskontenManager : BaseManager
  {
    Dictionary<decimal, decimal[]> ErfolgsKonten;

    public ErfolgskontenManager(DataManager dm) : base(dm)
    {
      ErfolgsKonten = LadeAlleErfolgskonten();
    }

    private static Dictionary<decimal, decimal[]> LadeAlleErfolgskonten()
    {
      Dictionary<decimal, decimal[]> ErfolgsKonten = new Dictionary<decimal, decimal[]>();
      string sql = @"SELECT Mandanten.ID As MandantenID, Mitarbeiter.ID As MitarbeiterID
FROM Mitarbeiter
  JOIN Mitarbeitermandant AS mm ON mm.Mitarbeiter = Mitarbeiter.ID AND GETDATE() BETWEEN mm.eintritt AND mm.austritt
  JOIN Mandanten ON Mandanten.ID = mm.Mandant
  JOIN Mitarbeiterzusatz AS mz ON mz.Mitarbeiter = Mitarbeiter.ID
WHERE mz.Art = 'Erfolgskonto' AND mz.Wert = Mandanten.Nummer";

      using (var cnn = ConnectionManager.GetConnection())
      {
        DataTable t = cnn.Fill(sql);
        // Rows are grouped by client, so each client appears once and ToDictionary cannot hit a
        // duplicate key; the ordering has no effect on later lookups.
        var s = t.AsEnumerable().GroupBy(a => Convert.ToDecimal(a["MandantenID"])).OrderBy(Mandanten => Mandanten.Key);
        return s.ToDictionary(gdc => gdc.Key, gdc => gdc.Select(r => Convert.ToDecimal(r["MitarbeiterID"])).ToArray());
      }
    }

    /// <summary>
    /// An unknown client yields a new empty array rather than null, so callers can iterate the
    /// result without checking.
    /// </summary>
    public decimal[] this[decimal Mandant] => ErfolgsKonten.ContainsKey(Mandant) ? ErfolgsKonten[Mandant] : new decimal[] { };
  }
}
