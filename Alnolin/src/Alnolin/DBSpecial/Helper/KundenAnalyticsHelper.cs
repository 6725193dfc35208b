/*
 * Computes customer-level figures from the database. It finds which customers have BAV rows on
 * their current contracts, the latest conversation date, a conversation-protocol status with
 * document and signature checks, merged document-type flags, and an integer status from a stored
 * procedure. Most methods open and dispose their own connection from ConnectionManager, while
 * GetAmpel runs on a connection the caller supplies. Methods taking several customer IDs
 * deduplicate them and pass them through a temporary table, and an empty or null list removes the
 * customer filter entirely.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    public static class KundenAnalyticsHelper
    {
        /// <summary>
        /// Yields IDs of customers whose joined current-contract rows (status valid now, group
        /// 'Vertrag') all found a BAV row in VersLV; the query subtracts matched BAV rows from
        /// joined contract rows. Being an iterator, nothing runs until enumeration, and the
        /// connection and temp table stay open until enumeration ends or the enumerator is
        /// disposed.
        /// </summary>
        public static IEnumerable<decimal> BavHaushalte(params decimal[] kids)
        {
            kids = kids?.Distinct().ToArray() ?? Array.Empty<decimal>();

            using (var connection = ConnectionManager.GetConnection())
            {
                bool useTmp = kids.Length > 0;
                // With no IDs the WHERE clause is left out and every customer with current
                // contracts is evaluated.
                if (useTmp)
                    connection.Inject(kids, "#tmpKids", "Kid");

                string sql =
                    "SELECT v.Kunden AS Kid, " +
                   "       COUNT(v.ID) - COUNT(l.LebenVersId) AS Diff " +
                   "FROM Vertraege v " +
                   "  INNER JOIN Kunden k ON k.ID = v.Kunden " +
                   "  LEFT JOIN VersLV l ON l.LV_PoliceRef = v.ID " +
                   "       AND UPPER(LTRIM(RTRIM(l.LV_Foerderungsart))) = 'BAV' " +
                   "  INNER JOIN Vertragsstatus s ON s.Vertraege = v.ID " +
                   "       AND GETDATE() BETWEEN s.Datum AND s.Gueltigbis " +
                   "  INNER JOIN Vertragsstati i ON i.Art = s.STATUS AND i.Gruppe = 'Vertrag' " +
                    (useTmp ? "WHERE v.Kunden IN (SELECT Kid FROM #tmpKids) " : string.Empty) +
                   "GROUP BY v.Kunden";

                using var rdr = connection.ExecuteReader(sql, Array.Empty<object>());
                // Diff example: 3 joined rows with 2 BAV matches gives 1 and is skipped; 2 rows
                // with 2 matches gives 0 and the ID is yielded.
                while (rdr.Read())
                    if (rdr.GetInt32(1) == 0) yield return rdr.GetDecimal(0);
            }
        }

        /// <summary>
        /// Returns the later of the newest protocol date with GespraechsArt 2 or 4 and the newest
        /// appointment time of the customer's consultations, or DateTime.MinValue when neither
        /// exists.
        /// </summary>
        public static DateTime JuengstesGP(decimal kid)
        {
            DateTime result = DateTime.MinValue;

            using (var Connection = ConnectionManager.GetConnection())
            {
                object o;
                o = Connection.Execute(@"SELECT TOP 1 Datum FROM   Gespraechsprotokoll WHERE  Kunden = @KundenID AND (GespraechsArt IN (2, 4)) ORDER BY Datum DESC", "@KundenID", kid);
                if (o != null && !DBNull.Value.Equals(o))
                    result = Convert.ToDateTime(o);

                o = Connection.Execute(@"SELECT TOP 1 t.Zeit FROM BER_Beratung b INNER JOIN BER_Termin t ON t.Beratung=b.ID WHERE b.Kunde=@KundenID ORDER BY t.Zeit DESC", "@KundenID", kid);
                if (o != null && !DBNull.Value.Equals(o))
                {
                    var gp = Convert.ToDateTime(o);
                    if (gp > result)
                        result = gp;
                }
                return result;
            }
        }

        /// <summary>
        /// Returns Fehlt when no protocol or appointment lies within maxAlter months. It returns DB
        /// when none of those, nor the consultations behind the appointments, has a DMS document
        /// since minAlter, Beide when any related DMS document is signed, and OK otherwise. The
        /// signature count applies no date limit.
        /// </summary>
        public static Kunde.GPStatus GPOK(decimal kundenId, int maxAlter = 24)
        {
            using var connection = ConnectionManager.GetConnection();

            #region Bereich 1: Daten fuer GP-Status holen
            // DATEDIFF(m, ...) counts month boundaries, so with maxAlter 24 a date 24 boundaries
            // back still qualifies, whereas minAlter below is an exact 24-month cutoff from now.
            var protocolIDs = connection.ExecuteList<decimal>(@"SELECT ID FROM Gespraechsprotokoll WHERE Kunden=@KID AND DATEDIFF(m, Datum, GetDate()) <= " + maxAlter, "@KID", kundenId);
            var terminIDs = connection.ExecuteList<decimal>(@"SELECT t.ID FROM BER_Termin t INNER JOIN BER_Beratung AS b ON b.ID = t.Beratung WHERE b.Kunde = @KID AND DATEDIFF(m, t.Zeit, GetDate()) <= " + maxAlter, "@KID", kundenId);
            var beraIDs = new List<decimal>();
            if (protocolIDs.Count + terminIDs.Count == 0)
                return Kunde.GPStatus.Fehlt;

            var minAlter = DateTime.Now.AddMonths(maxAlter * -1);

            bool hasDocs(string rel, List<decimal> ids) =>
                ids.Exists(id => DMS.Core.Documents.AnzDokumente(rel, id, minAlter) > 0);

            if (terminIDs.Count > 0)
            {
                connection.Inject(terminIDs.Distinct().ToArray(), "#tmpTerminIDs", "ID");
                // Consultation IDs are read through the appointment temp table; a consultation
                // with several appointments appears several times.
                beraIDs = connection.ExecuteList<decimal>($@"SELECT t.Beratung FROM BER_Termin t JOIN #tmpTerminIDs tmp ON tmp.ID = t.ID");
            }

            if (!hasDocs("Gespraechsprotokoll", protocolIDs) &&
                !hasDocs("BER_Termin", terminIDs) &&
                !hasDocs("BER_Beratung", beraIDs))
                return Kunde.GPStatus.DB;

            // Each empty list gets one negative decimal before injection, so all three temp tables
            // receive at least one row; this runs after hasDocs, so the checks above saw the real
            // lists.
            foreach (var x in new[] { protocolIDs, beraIDs, terminIDs })
                if (x.Count < 1) x.Add(new decimal(-1, -1, -1, true, 0));

            connection.Inject(protocolIDs, "#tmpGPDMS", "ID");
            connection.Inject(beraIDs, "#tmpBDMS", "ID");
            connection.Inject(terminIDs, "#tmpTDMS", "ID");
            // COUNT yields an int, matching the unboxing cast; one signed document tied to any of
            // the three ID sets is enough for Beide.
            int signMax = (int)connection.Execute($@"SELECT COUNT(d.ID) FROM DMS_Dokument d INNER JOIN DMS_Relation r ON r.Dokument = d.ID WHERE(r.Relation = 'BER_Beratung' AND r.Pointer IN (SELECT ID FROM #tmpBDMS) OR r.Relation = 'BER_Termin' AND r.Pointer IN (SELECT ID FROM #tmpTDMS) OR r.Relation = 'Gespraechsprotokoll' AND r.Pointer IN (SELECT ID FROM #tmpGPDMS)) AND d.Signiert > 0");

            return signMax > 0 ? Kunde.GPStatus.Beide : Kunde.GPStatus.OK;
            #endregion
        }

        public static Kunde.GPIndex GetGPIndex(int maxAlter = 24) => new(maxAlter);

        public static bool HatDokument(decimal kundenId, DMS.Core.Dokumenttyp dt)
        {
            using var connection = ConnectionManager.GetConnection();

            // True when any person of the customer has a collaboration row holding this document
            // type; a row may hold several type flags, as GetDokumenttypen reads them.
            var count = connection.Execute(@"SELECT COUNT(*) FROM Zusammenarbeit AS z WHERE z.Person IN (SELECT kp.PersonID FROM KundenPersonen AS kp WHERE kp.KundenID = @KID) AND (z.Dokumenttyp & @DT) = @DT", "@KID", kundenId, "@DT", dt);

            return count != null && !DBNull.Value.Equals(count) && Convert.ToInt32(count) > 0;
        }

        /// <summary>
        /// Merges the document-type flags of all persons of a customer with bitwise OR, so rows 1
        /// and 4 for one customer give 5. Customers without a Zusammenarbeit row are absent from
        /// the result.
        /// </summary>
        public static Dictionary<decimal, DMS.Core.Dokumenttyp> GetDokumenttypen(params decimal[] kids)
        {
            kids = (kids?.Distinct().ToArray()) ?? Array.Empty<decimal>();

            using var connection = ConnectionManager.GetConnection();
            bool useTmp = kids.Length > 0;
            if (useTmp)
                connection.Inject(kids, "#tmpKids", "Kid");

            string sql =
                "SELECT kp.KundenID AS Kid, z.Dokumenttyp FROM KundenPersonen kp " +
                "INNER JOIN Zusammenarbeit z ON z.Person = kp.PersonID " +
                (useTmp ? "WHERE kp.KundenID IN (SELECT Kid FROM #tmpKids)" : string.Empty);

            var dict = new Dictionary<decimal, DMS.Core.Dokumenttyp>();
            using var rdr = connection.ExecuteReader(sql, Array.Empty<object>());
            while (rdr.Read())
            {
                decimal kid = rdr.GetDecimal(0);
                var f = (DMS.Core.Dokumenttyp)(int)rdr.GetInt64(1);
                dict[kid] = dict.TryGetValue(kid, out var cur) ? cur | f : f;
            }
            return dict;
        }

        /// <summary>
        /// Runs dbo.Ampel_GetStatus on the caller's connection, which is not disposed here, and
        /// returns the Status column of the first row, or 0 when no row comes back.
        /// </summary>
        public static int GetAmpel(decimal KID, IDbConnection Connection)
        {
            int ampel = 0;
            using var cmd = Connection.CreateCommand("dbo.Ampel_GetStatus", "@KID", KID);
            cmd.CommandType = CommandType.StoredProcedure;
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                ampel = reader.GetInt32(reader.GetOrdinal("Status"));

            return ampel;
        }
    }
}
