/*
 * Loads customers with address fields and one representative person, either by ID list or by
 * assigned employee, and hands single lookups and searches to the Kunde cache and AgentaSuche.
 * Both loaders share one projection and pass the resulting table to BuildKunden, which builds each
 * Kunde from a row and hands it to Kunde.CacheKunde before returning the list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;

namespace Alnolin.DBSpecial.Helper
{
    public static class KundenHelper
    {
        /// <summary>
        /// Null or empty input returns an empty list without opening a connection; customers with
        /// no linked person drop out through the inner joins.
        /// </summary>
        public static List<Kunde> GetKunden(params decimal[] ids)
        {
            if (ids == null || ids.Length == 0) return new List<Kunde>();
            var distinct = ids.Distinct().ToArray();
            using (var connection = ConnectionManager.GetConnection())
            {
                connection.Inject(distinct, "#tmpKundenIDs", "ID");
                // The subquery picks, per customer, the person with the lowest PersonArt, a
                // missing PersonArt counting as 1; Firma is 1 exactly when Typ is 2, and
                // JuristischePerson is 0 without a legal-form row.
                var table = connection.Fill(@"
      SELECT k.ID AS KID, k.Nummer AS KNR, ISNULL(k.Strasse, '') AS Strasse, ISNULL(k.Hausnummer, '') AS Nr,
             ISNULL(k.Ort, '') AS Ort, ISNULL(k.Postleitzahl, '') AS PLZ, p.ID AS PersonID, p.Name AS PName, k.Erstkontakt,
             ISNULL(p.Vorname, '') AS PVorname, CASE WHEN k.Typ = 2 THEN 1 ELSE 0 END AS Firma, ISNULL(r.JuristischePerson, 0) AS JuristischePerson
      FROM Kunden AS k
      JOIN KundenPersonen AS kp ON kp.KundenID = k.ID
      JOIN Person AS p ON p.ID = kp.PersonID
        AND p.ID = (
          SELECT TOP 1 p2.ID
          FROM Person AS p2
          JOIN KundenPersonen AS kp2 ON kp2.PersonID = p2.ID
          WHERE kp2.KundenID = k.ID
          ORDER BY ISNULL(p2.PersonArt, 1) ASC
        )
      LEFT JOIN Firmendetails AS fd ON fd.Kunden = k.ID
      LEFT JOIN Rechtsformen AS r ON r.ID = fd.Gesellschaftsform
   JOIN #tmpKundenIDs t ON t.ID = k.ID");
                return BuildKunden(table);
            }
        }
        /// <summary>
        /// Same projection as GetKunden, filtered by the Mitarbeiter column instead of an ID temp
        /// table.
        /// </summary>
        public static List<Kunde> GetKundenForMitarbeiter(decimal mitarbeiterId)
        {
            using (var connection = ConnectionManager.GetConnection())
            {
                var table = connection.Fill(@"
      SELECT k.ID AS KID, k.Nummer AS KNR, ISNULL(k.Strasse, '') AS Strasse, ISNULL(k.Hausnummer, '') AS Nr,
             ISNULL(k.Ort, '') AS Ort, ISNULL(k.Postleitzahl, '') AS PLZ, p.ID AS PersonID, p.Name AS PName, k.Erstkontakt,
             ISNULL(p.Vorname, '') AS PVorname, CASE WHEN k.Typ = 2 THEN 1 ELSE 0 END AS Firma, ISNULL(r.JuristischePerson, 0) AS JuristischePerson
      FROM Kunden AS k
      JOIN KundenPersonen AS kp ON kp.KundenID = k.ID
      JOIN Person AS p ON p.ID = kp.PersonID
        AND p.ID = (
          SELECT TOP 1 p2.ID
          FROM Person AS p2
          JOIN KundenPersonen AS kp2 ON kp2.PersonID = p2.ID
          WHERE kp2.KundenID = k.ID
          ORDER BY ISNULL(p2.PersonArt, 1) ASC
        )
      LEFT JOIN Firmendetails AS fd ON fd.Kunden = k.ID
      LEFT JOIN Rechtsformen AS r ON r.ID = fd.Gesellschaftsform
   WHERE k.Mitarbeiter = @MAID",
                                                "@MAID", mitarbeiterId);
                return BuildKunden(table);
            }
        }

        public static Kunde GetKunde(decimal id, bool refresh = false) => Resolve(id, refresh);

        /// <summary>
        /// Both search methods create a new AgentaSuche per call and return its customer-score
        /// pairs unchanged.
        /// </summary>
        public static List<(Kunde kunde, int punkte)> SucheKundenNN(SuchKunde suche, int anzahl) =>
            new AgentaSuche().SucheKundenNN(suche, anzahl);

        public static List<(Kunde kunde, int punkte)> SucheKundenRadius(SuchKunde suche, int minpunkte) =>
            new AgentaSuche().SucheKundenRadius(suche, minpunkte);

        #region Hilfsmethoden

        /// <summary>
        /// Keyed by customer ID, so a repeated KID row replaces the earlier Kunde in the result,
        /// although each one was already passed to CacheKunde.
        /// </summary>
        private static List<Kunde> BuildKunden(DataTable table)
        {
            var dict = new Dictionary<decimal, Kunde>();
            foreach (DataRow row in table.Rows)
            {
                decimal id = row.Field<decimal>("KID");
                var k = new Kunde(id, false);
                k.PopulateFromRow(row);
                Kunde.CacheKunde(k);
                dict[id] = k;
            }
            return dict.Values.ToList();
        }

        /// <summary>
        /// Without refresh a non-null entry in Kunde.Cache is returned directly; with refresh a new
        /// Kunde(id, true) is built without consulting the cache; otherwise GetOrAddFromCache
        /// handles the miss.
        /// </summary>
        private static Kunde Resolve(decimal id, bool refresh)
        {
            if (!refresh && Kunde.Cache.TryGetValue(id, out var cached) && cached != null)
                return cached;
            return refresh ? new Kunde(id, true) : Kunde.GetOrAddFromCache(id);
        }

        #endregion
    }
}
