/*
 * Computes an employee's permission on each record of one entity type and keeps the results in the
 * shared four-hour cache. GetBerechtigungen first takes fresh cache hits, which QueryCache strips
 * from the ID list, then sends the remaining IDs through QueryDBase to the entity-specific method.
 * Most entity methods map their records to a parent record (customer, consultation or contract)
 * and reuse that parent's permission. As a result, GetBerechtigungenKunden and
 * GetBerechtigungenVertrag sit at the root of most chains. The public region also issues new IDs
 * and numbers for tables.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using NORDEREN.Collections;
using NORDEREN.DB;
using static Alnolin.DBSpecial.Helper.AgentaHelper;

namespace Alnolin.DBSpecial.Helper
{
    public partial class AgentaHelper
    {
        #region Datenbankzugriffe

        /// <summary>
        /// Decides each claim's permission from its contract in two passes. If the contract's
        /// mandant has SchadenBerechtigung 1, the claim takes the contract permission as is. If the
        /// flag is 0, the claim gets ALLE_BERECHTIGUNGEN as soon as the contract permission is
        /// anything but Keine. Example: claim 9 on contract 4, flag 0, contract 4 resolving to
        /// Lesen, ends with ALLE_BERECHTIGUNGEN. Claims the query doesn't find keep Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenSchaden(List<decimal> IDs, decimal MitarbeiterID)
        {
            var strSQL = string.Empty;
            var result = new Dictionary<decimal, Berechtigungen>();
            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);
            if (IDs.Count == 0)
                return result;
            IDs = IDs.Distinct().ToList();

            strSQL = @"
        SELECT s.ID AS SID, v.ID AS VID, man.SchadenBerechtigung
        FROM SB_Schaden s
        JOIN Vertraege v ON v.ID = s.Vertrag
        JOIN Mandanten man ON v.Mandanten = man.ID 
        WHERE s.ID IN (SELECT ID FROM #tmpSchadenIDs)";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                // The temporary table exists only on this connection, so it must be filled on the
                // same connection as the query that reads it.
                db.Inject(IDs, "#tmpSchadenIDs");
                dt = db.Fill(strSQL, "@MAID", MitarbeiterID);
            }

            var nc = new SchadenKontext { MitarbeiterID = MitarbeiterID };
            // One tuple per claim row. The flag comes from the mandant of the claim's contract.
            nc.ContainerAlle = (from row in dt.AsEnumerable()
                                select (Convert.ToDecimal(row["SID"]),
                                       Convert.ToDecimal(row["VID"]),
                                       Convert.ToInt32(row["SchadenBerechtigung"])))
                                    .ToList();

            // Only contracts from rows with flag 1 come back here. Each of their claims is
            // overwritten with the contract value.
            foreach (var kvp in GetVertragsBerechtigungen(false, ref nc))
            {
                foreach (var item in nc.ContainerAlle.Where(c => c.Item2 == kvp.Key))
                    result[item.Item1] = kvp.Value;
            }

            // Vertragsmaximum

            foreach (var kvp in GetVertragsBerechtigungen(true, ref nc))
            {
                // A contract permission of Keine leaves these claims at Keine, so the full grant
                // needs at least some access to the contract.
                if (kvp.Value != Berechtigungen.Keine)
                {
                    foreach (var item in nc.ContainerAlle.Where(c => c.Item2 == kvp.Key))
                        result[item.Item1] = ALLE_BERECHTIGUNGEN;
                }
            }

            return result;

        }

        /// <summary>
        /// The query returns only income entries whose contract belongs to the same mandant and for
        /// which the user holds role 3, 21 or 43 in that mandant. Those entries take their
        /// contract's permission; every other ID stays Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenFreigabe(List<decimal> ProvIDs, decimal MitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in ProvIDs)
                result.Add(id, Berechtigungen.Keine);

            if (ProvIDs.Count == 0)
                return result;

            ProvIDs = ProvIDs.Distinct().ToList();

            // The same numbers as Rollentyp.Geschaeftsfuehrung, Geschaeftsleitung and Provision,
            // written as text into the SQL.
            var stb = "3, 21, 43";

            var strSQL = $@"
        SELECT DISTINCT pe.ID AS PEID, pe.Vertraege AS VID
        FROM Provisionseingang AS pe
        JOIN Vertraege v ON v.ID = pe.Vertraege
          AND v.Mandanten = pe.Mandanten
        JOIN UserRollen ur ON ur.Rollentypen IN ({stb})
          AND ur.Mandanten = pe.Mandanten
        JOIN Usernamen u ON  u.MAID = @MAID
          AND ur.Usernamen = u.ID
        WHERE pe.ID IN (SELECT ID FROM #tmpFreigabeIDs)";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(ProvIDs, "#tmpFreigabeIDs");
                dt = db.Fill(strSQL, "@MAID", MitarbeiterID);
            }

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("PEID"), row.Get<decimal>("VID")));

            // Each contract is resolved once, even when several income entries point to it.
            var vertragsBerechtigungen = GetBerechtigungenVertrag(containerPairs.Select(c => c.Item2).Distinct().ToList(), MitarbeiterID);
            // Every VID is a key of vertragsBerechtigungen, because GetBerechtigungenVertrag seeds
            // its result with all IDs it receives.
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = vertragsBerechtigungen[kvp.Item2];

            return result;
        }

        /// <summary>
        /// A product gets read, change and document rights other than deleting only if it exists in
        /// Produkte and the user holds role 21 or 43 anywhere. Otherwise every ID stays Keine. An
        /// empty list returns before any seeding or database access.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenProdukt(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            if (IDs.Count == 0)
                return result;
            // Doppelte entfernen
            IDs = IDs.Distinct().ToList();
            // Standard-Berechtigungen alle auf Zugriff verweigert
            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            var strProdukteAbfrage = "SELECT p.ID FROM Produkte p JOIN #tmpProduktIDs t ON t.ID = p.ID";

            var strUserAbfrage = $@"
          SELECT TOP 1 urt.ID
          FROM UserRollentypen urt
          JOIN UserRollen ur ON urt.ID = ur.Rollentypen
          JOIN Usernamen u ON u.ID = ur.Usernamen
          WHERE urt.ID IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung}, {(int)AgentaHelper.Rollentyp.Provision})
          AND u.MAID = @MAID";

            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpProduktIDs");
                var lst = db.ExecuteList<decimal>(strProdukteAbfrage);
                // Only whether a row exists matters here; the returned role ID is not used.
                var nr = db.Execute(strUserAbfrage, "@MAID", mitarbeiterID);
                if (nr != null)
                {
                    foreach (var id in lst)
                        result[id] = Berechtigungen.Lesen | Berechtigungen.Aendern | Berechtigungen.DokLesen | Berechtigungen.DokAendern | Berechtigungen.DokAnlegen;
                }
            }

            return result;
        }

        /// <summary>
        /// Each consultation inherits its customer's permission. Consultations not found in
        /// BER_Beratung stay Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenBER_Beratung(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT gp.ID, gp.Kunde FROM BER_Beratung gp JOIN #tmpBeratungIDs t ON t.ID = gp.ID";
            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpBeratungIDs");
                dt = db.Fill(strSQL);
            }

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("Kunde")));

            // All customers are resolved in one batch, and consultations of the same customer
            // share its result.
            var kundenbesuche = GetBerechtigungenKunden(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = kundenbesuche[kvp.Item2];

            return result;
        }

        /// <summary>
        /// Resolves an appointment through its consultation, and through that to the customer, so
        /// it ends at GetBerechtigungenKunden. Appointments not found in BER_Termin stay Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenBER_Termin(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT t.ID, t.Beratung FROM BER_Termin t JOIN #tmpTerminBIDs t2 ON t2.ID = t.ID";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpTerminBIDs");
                dt = db.Fill(strSQL);
            }

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("Beratung")));

            var beratung = GetBerechtigungenBER_Beratung(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = beratung[kvp.Item2];

            return result;
        }

        /// <summary>
        /// Each customer visit takes its customer's permission.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungKundenKontakte(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT k.ID, k.Kunden AS Kunde FROM Kundenbesuche k JOIN #tmpKundenbesucheIDs t ON t.ID = k.ID";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpKundenbesucheIDs");
                dt = db.Fill(strSQL);
            }

            // When none of the IDs exist, this return skips the customer lookup and leaves all IDs
            // at Keine.
            if (dt.Rows.Count < 1)
                return result;

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("Kunde")));

            var kundenbesuche = GetBerechtigungenKunden(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = kundenbesuche[kvp.Item2];

            return result;
        }

        /// <summary>
        /// Each person takes the permission of a linked customer. A person linked to several
        /// customers appears in several rows, and the last row read sets the value.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenPerson(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT kp.PersonID AS ID, kp.KundenID FROM KundenPersonen kp JOIN #tmpPersonIDs t ON t.ID = kp.PersonID";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpPersonIDs");
                dt = db.Fill(strSQL);
            }

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("KundenID")));

            var kundenPersonen = GetBerechtigungenKunden(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = kundenPersonen[kvp.Item2];

            return result;
        }

        /// <summary>
        /// Each income record is mapped through its person to the customers in KundenPersonen. As
        /// with persons, when several customers match, the last row read sets the value.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenEinnahmen(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT e.ID, kp.KundenID FROM Einnahmen e JOIN KundenPersonen kp ON kp.PersonID = e.Person JOIN #tmpEinnahmenIDs t ON t.ID = e.ID";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpEinnahmenIDs");
                dt = db.Fill(strSQL);
            }

            var containerPairs = new List<Tuple<decimal, decimal>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("KundenID")));

            var kundenEinnahmen = GetBerechtigungenKunden(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            foreach (var kvp in containerPairs)
                result[kvp.Item1] = kundenEinnahmen[kvp.Item2];

            return result;
        }

        /// <summary>
        /// Protocols inherit their customer's permission. Protocols at most three days old, counted
        /// in calendar days by DATEDIFF, also get LoeschenFremd, which is ORed on whatever the
        /// customer value is.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenGP(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            var strSQL = "SELECT gp.ID, gp.Kunden, DATEDIFF(DAY, gp.Datum, GETDATE()) AS [Alter] FROM Gespraechsprotokoll gp JOIN #tmpGPIDs t ON t.ID = gp.ID";

            DataTable dt;
            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpGPIDs");
                dt = db.Fill(strSQL);
            }

            var containerPairs = new List<Tuple<decimal, decimal, int>>();
            foreach (DataRow row in dt.Rows)
                containerPairs.Add(new Tuple<decimal, decimal, int>(row.Get<decimal>("ID"), row.Get<decimal>("Kunden"),
                    row.Get<int>("Alter")));

            var kundenBerechtigungen = GetBerechtigungenKunden(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
            var tageGps = 3; // 3 Tage
            foreach (var kvp in containerPairs)
            {
                // Example: an Alter of 4 takes the customer value unchanged, while an Alter of 3
                // or 0 adds LoeschenFremd.
                if (kvp.Item3 > tageGps)
                    result[kvp.Item1] = kundenBerechtigungen[kvp.Item2];
                else
                    result[kvp.Item1] = kundenBerechtigungen[kvp.Item2] | Berechtigungen.LoeschenFremd;
            }

            return result;
        }

        /// <summary>
        /// Runs two independent queries over the same menu IDs. One grants deleting, creating and
        /// changing documents; the other grants reading. The flags are ORed, so a menu can end with
        /// write flags but no DokLesen, or the reverse.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenDokMenue(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            if (IDs.Count == 0)
                return result;
            IDs = IDs.Distinct().ToList();

            // {0} takes one of the two clauses below. @Username comes from the first Usernamen row
            // of the employee.
            string strSQLFormat = @"
          DECLARE @Username VARCHAR(MAX)
          SET @Username = (SELECT TOP 1 Username FROM Usernamen WHERE MAID = @MAID)

          SELECT em.ID
          FROM ExtranetMenue em
          JOIN Extranets e ON e.ID = em.Extranet
          WHERE em.ID IN (SELECT ID FROM #tmpDokMenueIDs)
          {0}
          ";

            // Passes in two cases. The first is when the user holds role 22 in any mandant whose
            // Art isn't 'Extern' and the menu's mandant isn't 'Extern' either. The second is when
            // the user holds both role 22 and role 44 in the menu's own mandant.
            string strClauseExtranet = @"
          AND (
            e.Mandantenid IN (
            SELECT ID
            FROM Mandanten Gruppe
            WHERE EXISTS (
              SELECT Lansatec.ID
              FROM MAndanten Lansatec
              WHERE Lansatec.ID IN (
                (SELECT ur.Mandanten
                FROM Usernamen  u 
                JOIN UserRollen ur ON ur.Usernamen = u.ID AND ur.Rollentypen IN (22)
                WHERE u.Username = @Username)
                ) AND Lansatec.Art != 'Extern'
              ) AND Gruppe.Art != 'Extern'
            )
          OR(
              e.Mandantenid IN (
              SELECT DISTINCT ur.Mandanten
              FROM UserRollen ur
              JOIN Usernamen  us ON us.ID = ur.Usernamen
              WHERE us.MAID = @MAID AND ur.Rollentypen = 22
              )
              AND
              e.Mandantenid IN (
              SELECT DISTINCT ur.Mandanten
              FROM UserRollen ur
              JOIN Usernamen  us ON us.ID = ur.Usernamen
              WHERE us.MAID = @MAID AND ur.Rollentypen = 44)
            ))";

            // Requires role 10 for the user in the menu's mandant.
            string strClauseIntern = @"
          AND
            e.Mandantenid IN (
            SELECT DISTINCT ur.Mandanten
            FROM UserRollen ur
            JOIN Usernamen  us ON us.ID = ur.Usernamen
            WHERE us.MAID = @MAID AND ur.Rollentypen = 10)";

            var strSQL = string.Format(strSQLFormat, strClauseIntern);

            var strLesenSQL = string.Format(strSQLFormat, strClauseExtranet);

            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpDokMenueIDs");
                var lst = db.ExecuteList<decimal>(strSQL, "@MAID", mitarbeiterID);
                // The |= works because every ID was seeded with Keine, and the query returns only
                // injected IDs.
                foreach (var id in lst)
                    result[id] |= Berechtigungen.DokLoeschen | Berechtigungen.DokAnlegen | Berechtigungen.DokAendern;
                var lstLesen = db.ExecuteList<decimal>(strLesenSQL, "@MAID", mitarbeiterID);
                foreach (var id in lstLesen)
                    result[id] |= Berechtigungen.DokLesen;
            }

            return result;
        }

        /// <summary>
        /// Runs two queries on one connection, both against the injected #tmpK. The first grants
        /// read, change and all document rights; the second adds Loeschen; the flags are ORed per
        /// customer. Person, income, visit, consultation, protocol and contract permissions all
        /// resolve to this method.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenKunden(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);
            if (IDs.Count == 0)
                return result;
            // A customer qualifies when the user holds role 21, 41 or 43 in a particular mandant:
            // the one from the most recent Mitarbeitermandant row of the customer's adviser
            // (latest Austritt, then latest Eintritt).
            var strSQL = $@"
          DECLARE @Username VARCHAR(MAX)
          SET @Username = (SELECT TOP 1 Username FROM Usernamen WHERE MAID = @MAID)

          SELECT k.ID AS KundenID
          FROM Kunden k
          JOIN #tmpK ON #tmpK.ID = k.ID
          WHERE EXISTS (
            SELECT ur.Mandanten
            FROM Usernamen u
            JOIN UserRollen ur ON ur.Usernamen = u.ID
            AND ur.Rollentypen IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung}, {(int)AgentaHelper.Rollentyp.Innendienst}, {(int)AgentaHelper.Rollentyp.Provision})
            WHERE u.Username = @Username
            AND ur.Mandanten IN (
              SELECT TOP 1 mm.Mandant
              FROM Kunden ku
              JOIN Mitarbeiter ma ON ma.ID = ku.Mitarbeiter
              JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = ma.ID
              WHERE ku.ID = k.ID
              ORDER BY mm.austritt DESC, mm.eintritt DESC
            )        
          )";

            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpK");
                // First keeps in #tmpK2 only customers whose adviser isn't any mandant's
                // DatenschutzMA, unless the user holds role 21 in such a mandant. Then #tmpM
                // collects current employees whose present structure row names, as Vorgesetzter or
                // via IdentifikationsID, either the user or an employee for whom the user's name
                // is stored as 'InternetBetreuer'. A customer passes if adviser or second adviser
                // is in #tmpM or is the user, or if the adviser works in a mandant where the user
                // holds role 21, 41 or 43.
                var strSQL1 = $@"
        DECLARE @Username VARCHAR(MAX)
        SET @Username = (SELECT TOP 1 Username FROM Usernamen WHERE MAID = @MAID)
          
        -- Bereinigung um die Kunden des Mitarbeiter DATENSCHUTZES, sofern es sich nicht
        -- um einen User mit Geschäftsleitungsberechtigungen (21) handelt
        SELECT k.ID AS KundenID  
        INTO #tmpK2        
        FROM Kunden k           
        JOIN #tmpK ON #tmpK.ID = k.ID
        WHERE k.Mitarbeiter IN (		
          SELECT m.ID AS Mitarbeiter		  
          FROM Mitarbeiter m 
          WHERE k.Mitarbeiter NOT IN (SELECT DatenschutzMA FROM Mandanten WHERE DatenschutzMA IS NOT NULL)
          
          UNION
        
          SELECT m.ID AS Mitarbeiter
          FROM Mitarbeiter m
          WHERE m.ID IN (
           SELECT DatenschutzMA FROM Mandanten 
           WHERE Mandanten.ID IN (
            SELECT ur.Mandanten
            FROM Usernamen u
            JOIN UserRollen ur ON ur.Usernamen = u.ID AND ur.Rollentypen IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung})
            WHERE u.Username = @Username
          ))
        )

        -- Ermitteln aller MitarbeiterIDs auf die Zugriff besteht
        SELECT M1.ID
          INTO #tmpM
          FROM Mitarbeiter M1, mitarbeiterstrukt MS
          WHERE m1.Eintrittsdatum < GETDATE()
          AND m1.id = MS.mitarbeiter
          AND MS.Beginn < GETDATE() AND MS.Ende > GETDATE()
          AND (
          MS.Vorgesetzter IN (
            SELECT mz.Mitarbeiter FROM Mitarbeiterzusatz MZ
            WHERE MZ.Wert = @Username
            AND MZ.Art in ('InternetBetreuer')
            UNION 
            SELECT @MAID)
          OR m1.IdentifikationsID IN (
            SELECT mz.Mitarbeiter FROM Mitarbeiterzusatz MZ
            WHERE MZ.Wert = @Username
            AND MZ.Art in ('InternetBetreuer')
            UNION 
            SELECT @MAID)
          )

        
          SELECT k.ID AS KundenID           
          FROM Kunden k           
          JOIN #tmpK2 ON #tmpK2.KundenID = k.ID
          
          WHERE 

          -- Zugriff erlaubt aufgrund Struktur 
          k.Mitarbeiter IN (SELECT ID FROM #tmpM)
          OR k.Mitarbeiter2 IN (SELECT ID FROM #tmpM)
          OR k.Mitarbeiter = @MAID
          OR k.Mitarbeiter2 = @MAID

         -- Berechtigung auf Grund von Innendienst. Provision oder Geschäftsleitung
         -- Jeder MANDANT der Lansatec-Gruppe muss einzeln berechtigt sein!
         -- Dadurch vereinfacht und beschleunigt sich die Abfrage entsprechend, fi 2019-08-12
        OR 
         k.Mitarbeiter IN (
          SELECT TOP 1 mm.Mitarbeiter
          FROM Mitarbeitermandant mm
          WHERE mm.Mandant IN (
            SELECT ur.Mandanten
            FROM Usernamen u
            JOIN UserRollen ur ON ur.Usernamen = u.ID
              AND ur.Rollentypen IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung},{(int)AgentaHelper.Rollentyp.Innendienst},{(int)AgentaHelper.Rollentyp.Provision})
            WHERE u.Username = @Username)
            AND mm.Mitarbeiter = k.Mitarbeiter
          ORDER BY mm.Austritt DESC, mm.Eintritt DESC
          )

        -- Der Ordnung halber löschen       
        DROP TABLE #tmpK2
        DROP TABLE #tmpM";

                var dt = db.Fill(strSQL1, 180, "@MAID", mitarbeiterID);
                // The cast expects KundenID to come back as decimal. Each returned ID is already a
                // key, because #tmpK holds only the seeded IDs.
                foreach (DataRow row in dt.Rows)
                    result[(decimal)row["KundenID"]] |= Berechtigungen.Lesen | Berechtigungen.Aendern | Berechtigungen.DokLesen | Berechtigungen.DokAendern | Berechtigungen.DokLoeschen | Berechtigungen.DokAnlegen;

                // Runs after the first batch on the same connection, so #tmpK still exists. This
                // query doesn't read #tmpK2, so Loeschen is added independently of the first
                // result.
                dt = db.Fill(strSQL, "@MAID", mitarbeiterID);
                foreach (DataRow row in dt.Rows)
                    result[(decimal)row["KundenID"]] |= Berechtigungen.Loeschen;
            }
            return result;
        }

        /// <summary>
        /// Reads each contract's customer and its status valid today, resolves all customers at
        /// once, and copies the customer permission to the contract, adding Loeschen for some
        /// statuses. Contracts without a status row valid today drop out at the inner join and stay
        /// Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenVertrag(List<decimal> VIDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            foreach (var id in VIDs)
                result.Add(id, Berechtigungen.Keine);

            if (VIDs.Count == 0)
                return result;

            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(VIDs, "#tmpV");

                string strSQL = @"
          SELECT v.Kunden AS KundenID, v.ID AS VertragsID, vs.Status AS Vertragsstatus 
          FROM Vertraege v 
          JOIN Kunden ON v.Kunden = Kunden.ID
          JOIN Vertragsstatus vs ON GETDATE() BETWEEN vs.Datum AND vs.GueltigBis 
                AND vs.Vertraege = v.ID
          WHERE v.ID IN (SELECT ID FROM #tmpV) ";

                var dt = db.Fill(strSQL);

                var container = new List<VKVSContainer>();
                foreach (DataRow row in dt.Rows)
                    container.Add(new VKVSContainer()
                    {
                        KID = row.Get<decimal>("KundenID"),
                        VID = row.Get<decimal>("VertragsID"),
                        VS = row.Get<string>("Vertragsstatus", "Vertrag")
                    });

                // One customer lookup for the whole batch. Contracts of the same customer share
                // its result.
                var dict = GetBerechtigungenKunden(container.Select(c => c.KID).Distinct().ToList(),
                                                    mitarbeiterID);

                // Contains is a case-sensitive substring test on this text. Statuses such as
                // "Vorschlag" or "Fremdvertrag" match, while "Vertrag" does not, because only
                // "vertrag" appears inside "Fremdvertrag".
                var frStatus = "Berechnung Vorschlag Fremdvertrag ";

                foreach (var c in container)
                {
                    // Loeschen is added only when the customer grants something, so a contract of
                    // an inaccessible customer stays Keine. If a contract has several status rows
                    // valid today, the last one processed decides.
                    if (frStatus.Contains(c.VS) && dict[c.KID] != Berechtigungen.Keine)
                        result[c.VID] = dict[c.KID] | Berechtigungen.Loeschen;
                    else
                        result[c.VID] = dict[c.KID];
                }
            }

            return result;
        }

        /// <summary>
        /// Grants rights on employees who work in a mandant where the user holds role 21, 41 or 43.
        /// Role 41 is labelled 'Innendienst' and yields Lesen. Roles 21 and 43 are labelled
        /// 'Provision' and yield read, change and document rights other than deleting.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenMitarbeiter(List<decimal> MIDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            if (MIDs.Count == 0)
                return result;

            MIDs = MIDs.Distinct().ToList();

            foreach (var mid in MIDs)
                result.Add(mid, Berechtigungen.Keine);

            // ORDER BY 2 DESC sorts by the label, so 'Provision' rows come before 'Innendienst'
            // rows; DISTINCT collapses repeated labels of one employee.
            var strSQL = $@"SELECT DISTINCT ma.ID, 
        CASE ur.Rollentypen WHEN {(int)AgentaHelper.Rollentyp.Innendienst} THEN 'Innendienst' ELSE 'Provision' END As Typ
        FROM Mitarbeiter ma
        JOIN Mitarbeitermandant mm ON ma.ID = mm.Mitarbeiter
        JOIN Mandanten man ON man.ID = mm.Mandant
        JOIN UserRollen ur ON  ur.Mandanten = mm.Mandant
        JOIN Usernamen u ON u.ID = ur.Usernamen
        WHERE ur.Rollentypen IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung}, {(int)AgentaHelper.Rollentyp.Provision}, {(int)AgentaHelper.Rollentyp.Innendienst})
        AND u.MAID = @MAID
        AND ma.ID IN (SELECT ID FROM #tmpMitarbeiterIDs)
        ORDER BY 2 DESC
      ";

            using (var db = ConnectionManager.GetConnection())
            {
                db.Inject(MIDs, "#tmpMitarbeiterIDs");
                var strValuePairs = db.Fill(strSQL, "@MAID", mitarbeiterID).AsDictionary<decimal, string>(true);
                if (strValuePairs != null)
                {
                    foreach (var id in strValuePairs.Keys)
                        if (strValuePairs[id] == "Provision")
                            result[id] = Berechtigungen.Lesen | Berechtigungen.Aendern | Berechtigungen.DokLesen | Berechtigungen.DokAendern | Berechtigungen.DokAnlegen;
                        else
                            result[id] = Berechtigungen.Lesen;

                }
            }

            return result;
        }

        /// <summary>
        /// Checks roles first. Without role 21, 43 or 41, every ID stays Keine. With one of them,
        /// every company that exists in Gesellschaften gets read, change and document rights other
        /// than deleting.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenGesellschaft(List<decimal> GIDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            if (GIDs.Count == 0)
                return result;

            GIDs = GIDs.Distinct().ToList();

            foreach (var gid in GIDs)
                result.Add(gid, Berechtigungen.Keine);

            var strSQL = $@"
          SELECT TOP 1 urt.ID
          FROM UserRollentypen urt
          JOIN UserRollen ur ON urt.ID = ur.Rollentypen
          JOIN Usernamen u ON u.ID = ur.Usernamen
          WHERE urt.ID IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung}, {(int)AgentaHelper.Rollentyp.Provision}, {(int)AgentaHelper.Rollentyp.Innendienst})
          AND u.MAID = @MAID";

            using (var db = ConnectionManager.GetConnection())
            {
                var primary = db.Execute(strSQL, "@MAID", mitarbeiterID);
                // This return happens before Inject, so no temporary table is created when the
                // user lacks the roles.
                if (primary is null) return result;

                db.Inject(GIDs, "#tmpGesellschaftIDs");
                strSQL = "SELECT g.ID FROM Gesellschaften g JOIN #tmpGesellschaftIDs t ON t.ID = g.ID";
                List<decimal> lst = db.ExecuteList<decimal>(strSQL);
                if (lst.Count > 0)
                {
                    foreach (var gesellschaftId in lst)
                        result[gesellschaftId] = Berechtigungen.Lesen | Berechtigungen.Aendern | Berechtigungen.DokLesen | Berechtigungen.DokAendern | Berechtigungen.DokAnlegen;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same role check as companies. If it passes, each process takes its contract's
        /// permission, and processes missing from Vertraegetermine stay Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenVertragsprozesse(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();

            if (IDs.Count == 0)
                return result;
            IDs = IDs.Distinct().ToList();

            foreach (var id in IDs)
                result.Add(id, Berechtigungen.Keine);

            var strSQL = $@"
          SELECT TOP 1 urt.ID
          FROM UserRollentypen urt
          JOIN UserRollen ur ON urt.ID = ur.Rollentypen
          JOIN Usernamen u ON u.ID = ur.Usernamen
          WHERE urt.ID IN ({(int)AgentaHelper.Rollentyp.Geschaeftsleitung}, {(int)AgentaHelper.Rollentyp.Innendienst}, {(int)AgentaHelper.Rollentyp.Provision})
          AND u.MAID = @MAID";

            using (var db = ConnectionManager.GetConnection())
            {
                var primary = db.Execute(strSQL, "@MAID", mitarbeiterID);
                if (primary != null)
                {
                    db.Inject(IDs, "#tmpVertragsprozessIDs");
                    strSQL = "SELECT v.ID, v.Vertraege AS Vertrag FROM Vertraegetermine v JOIN #tmpVertragsprozessIDs t ON t.ID = v.ID";
                    var dtVertragsprozess = db.Fill(strSQL);
                    if (dtVertragsprozess.Rows.Count < 1)
                        return result;

                    var containerPairs = new List<Tuple<decimal, decimal>>();
                    foreach (DataRow row in dtVertragsprozess.Rows)
                        containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("Vertrag")));

                    // Contracts are resolved once each, so several processes on one contract share
                    // its result.
                    var vertragsBerechtigungen = GetBerechtigungenVertrag(containerPairs.Select(c => c.Item2).Distinct().ToList(), mitarbeiterID);
                    foreach (var kvp in containerPairs)
                        result[kvp.Item1] = vertragsBerechtigungen[kvp.Item2];
                }
            }
            return result;
        }

        /// <summary>
        /// Same contract inheritance as Vertragsprozesse but without the role check, so the
        /// contract permission alone decides.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> GetBerechtigungenServiceauftrag(List<decimal> IDs, decimal mitarbeiterID)
        {
            var result = new Dictionary<decimal, Berechtigungen>();
            foreach (decimal id in IDs)
            {
                result.Add(id, Berechtigungen.Keine);
            }
            if (IDs.Count == 0)
                return result;

            IDs = IDs.Distinct().ToList();

            using (DbConnection db = ConnectionManager.GetConnection())
            {
                db.Inject(IDs, "#tmpServiceauftragIDs");

                string strSQL = "SELECT n.ID, n.Vertraege AS Vertrag FROM Nacharbeiten n JOIN #tmpServiceauftragIDs t ON t.ID = n.ID";
                DataTable dtVertragsprozess = db.Fill(strSQL);
                if (dtVertragsprozess.Rows.Count < 1)
                    return result;

                List<Tuple<decimal, decimal>> containerPairs = new List<Tuple<decimal, decimal>>();
                foreach (DataRow row in dtVertragsprozess.Rows)
                    containerPairs.Add(new Tuple<decimal, decimal>(row.Get<decimal>("ID"), row.Get<decimal>("Vertrag")));
                Dictionary<decimal, Berechtigungen> vertragsBerechtigungen = GetBerechtigungenVertrag(containerPairs.Select((Tuple<decimal, decimal> c) => c.Item2).Distinct().ToList(), mitarbeiterID);
                foreach (Tuple<decimal, decimal> kvp in containerPairs)
                {
                    result[kvp.Item1] = vertragsBerechtigungen[kvp.Item2];
                }
            }
            return result;
        }

        #endregion

        #region Caching

        [Obsolete("Nur für Abwärts-Kompatibilität!")]
        public static List<OldCacheEntry> GetOldCache()
        {
            lock (_lck)
            {
                // The list is a snapshot of fresh objects; later cache changes don't show up in
                // it.
                var list = new List<OldCacheEntry>(_Cache.Count);
                foreach (var entry in _Cache)
                {
                    list.Add(new OldCacheEntry(
                        entry.Value.Stand,
                        entry.Key.MitarbeiterID,
                        entry.Key.Entitaet,
                        entry.Key.EntitaetID,
                        entry.Value.Berechtigungen));
                }
                return list;
            }
        }

        /// <summary>
        /// Stores each ID's permission under (employee, entity, ID), replacing any earlier entry
        /// for that key. Returns the same dictionary it received.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> AddToCache(decimal MitarbeiterID, string Entitaet,
                                                                        Dictionary<decimal, Berechtigungen> Berechtigungen)
        {
            // One timestamp for the whole batch, so these entries expire together.
            var result = DateTime.Now;
            foreach (var (i, v) in Berechtigungen)
            {
                decimal id = i;
                var berechtigung = v;
                var key = new CacheKey(MitarbeiterID, Entitaet, id);
                _Cache[key] = new BerechtigungsCacheEntry(result, berechtigung);
            }

            return Berechtigungen;
        }

        /// <summary>
        /// Collects matching keys first and removes them in a second pass. A key another thread has
        /// already removed is simply skipped by TryRemove.
        /// </summary>
        private static void PruneCache(Func<CacheKey, BerechtigungsCacheEntry, bool> removePredicate)
        {
            var toRemove = new List<CacheKey>();
            foreach (var entry in _Cache)
                if (removePredicate(entry.Key, entry.Value))
                    toRemove.Add(entry.Key);

            BerechtigungsCacheEntry _;
            foreach (var key in toRemove)
                _Cache.TryRemove(key, out _);
        }

        /// <summary>
        /// Runs the four-hour expiry sweep at most once per five-minute interval. The unlocked
        /// check keeps the common path cheap. The second check inside the lock stops a thread that
        /// waited for the lock from sweeping again. Example: after a sweep at 10:00, a call at
        /// 10:04 returns at once, while a call at 10:06 removes entries stored before 06:06 and
        /// records 10:06.
        /// </summary>
        private static void PruneCacheIfOld()
        {
            var now = DateTime.Now;
            // Fast check without lock - only prune if we haven't pruned recently
            if (now - _lastPrune <= _pruneInterval)
                return;

            lock (_lck)
            {
                now = DateTime.Now;
                if (now - _lastPrune <= _pruneInterval)
                    return;

                // Remove entries older than 4 hours
                var cutoff = now.AddHours(-4);
                // Strictly older entries are removed; an entry exactly four hours old stays.
                PruneCache((k, e) => e.Stand < cutoff);
                _lastPrune = now;
            }
        }

        /// <summary>
        /// Changes the caller's list: it removes duplicate IDs and every ID answered from the
        /// cache, so afterwards the list holds exactly the IDs that still need the database.
        /// Example: IDs [5, 7, 5] with a fresh entry for 7 leave IDs as [5] and return {7: cached
        /// value}.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> QueryCache(decimal MitarbeiterID, string Entitaet,
                                                        List<decimal> IDs)
        {
            PruneCacheIfOld();

            if (IDs.Count == 0)
                return new Dictionary<decimal, Berechtigungen>();

            // Entferne doppelte IDs zur Sicherheit
            var seen = new HashSet<decimal>(IDs.Count);
            // HashSet.Add returns false for an ID already seen, so RemoveAll keeps only the first
            // occurrence.
            IDs.RemoveAll(x => !seen.Add(x));

            var result = new Dictionary<decimal, Berechtigungen>(IDs.Count);
            var now = DateTime.Now;
            var cutoff = now.AddHours(-4);

            // Iterate backwards to safely remove while iterating
            for (var i = IDs.Count - 1; i >= 0; i--)
            {
                var id = IDs[i];
                var key = new CacheKey(MitarbeiterID, Entitaet, id);

                // An entry older than four hours counts as a miss. It is removed, and its ID stays
                // in the list for the database.
                if (_Cache.TryGetValue(key, out var entry))
                {
                    if (entry.Stand < cutoff)
                    {
                        // Expired entry - remove it
                        _Cache.TryRemove(key, out _);
                    }
                    else
                    {
                        // Valid entry
                        result.Add(id, entry.Berechtigungen);
                        // Walking backwards means RemoveAt never shifts the positions of IDs not
                        // yet visited.
                        IDs.RemoveAt(i);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The entity name is compared without regard to case, as GetBerechtigungen reads it.
        /// </summary>
        public static void ResetEntitaet(string Entitaet, decimal ID)
            => PruneCache((k, _) => string.Equals(k.Entitaet, Entitaet, StringComparison.OrdinalIgnoreCase) && k.EntitaetID == ID);

        /// <summary>
        /// Drops one employee's cached permissions for one entity, with the name matched
        /// case-insensitively like the cache key.
        /// </summary>
        public static void ResetBerechtigungen(string Entitaet, decimal MitarbeiterID)
            => PruneCache((k, _) => string.Equals(k.Entitaet, Entitaet, StringComparison.OrdinalIgnoreCase) && k.MitarbeiterID == MitarbeiterID);

        /// <summary>
        /// Drops every cached permission of the employee, across all entities.
        /// </summary>
        public static void ResetBerechtigungen(decimal MitarbeiterID)
            => PruneCache((k, _) => k.MitarbeiterID == MitarbeiterID);

        #endregion

        #region Public

        /// <summary>
        /// Asks the stored procedure GetNewID for the next ID of the named table, on the caller's
        /// connection and inside its transaction when one is given. A null or DBNull result throws
        /// a DataException, and the cast requires the procedure to return a decimal.
        /// </summary>
        public static decimal GetNewID(string TabellenName, DbConnection Connection, DbTransaction Transaction = null)
        {
            if (string.IsNullOrEmpty(TabellenName))
                throw new ArgumentException(@"Tabellenname wurde nicht angegeben!", nameof(TabellenName));

            using (var Cmd = Connection.CreateCommand())
            {
                if (Transaction != null)
                    Cmd.Transaction = Transaction;

                Cmd.CommandText = "GetNewID";
                Cmd.CommandType = CommandType.StoredProcedure;
                Cmd.AddParameters("@Tabellenname", TabellenName);

                var res = Cmd.ExecuteScalar();

                if (res == null || DBNull.Value.Equals(res))
                    throw new DataException($@"Für '{TabellenName}' kann keine neue ID ermittelt werden (nicht in Tabelle Tabellen?)!");

                return (decimal)res;
            }
        }

        /// <summary>
        /// Maps the user name to an employee ID through Usernamen, then delegates. A blank name, a
        /// missing or non-numeric MAID, or a MAID of zero or below all yield Keine.
        /// </summary>
        public static Berechtigungen GetBerechtigung(string Username, string Entitaet, decimal ID)
        {
            if (string.IsNullOrWhiteSpace(Username))
                return Berechtigungen.Keine;
            using (var db = ConnectionManager.GetConnection())
            {
                var strSQL = "SELECT MAID FROM Usernamen WHERE Username = @Username";
                var mid = db.ExecuteEx(strSQL, "@Username", Username);
                if ((mid == null) || DBNull.Value.Equals(mid))
                    return Berechtigungen.Keine;

                // Converting to a string first lets TryParse accept whatever numeric type the MAID
                // column returns.
                if (decimal.TryParse(Convert.ToString(mid), out var MitarbeiterID) && MitarbeiterID > 0)
                    return GetBerechtigung(MitarbeiterID, Entitaet, ID);

                return Berechtigungen.Keine;
            }
        }

        /// <summary>
        /// With a single ID the batch result holds at most that one entry; an empty or null result
        /// gives Keine.
        /// </summary>
        public static Berechtigungen GetBerechtigung(decimal MitarbeiterID, string Entitaet, decimal ID)
        {
            var res = GetBerechtigungen(MitarbeiterID, Entitaet, ID);

            if (res == null || res.Count == 0)
                return Berechtigungen.Keine;

            return res.Values.First();
        }

        /// <summary>
        /// Looks up cached values first and queries the database only for the IDs the cache
        /// couldn't answer. It then stores those database results in the cache and returns both
        /// sets merged. The log lines are written only when file logging is on.
        /// </summary>
        public static Dictionary<decimal, Berechtigungen> GetBerechtigungen(decimal MitarbeiterID, string Entitaet,
                                                                            params decimal[] IDs)
        {
            #region Logger für FileSystem

            var path = Path.GetTempPath();
            // The file name uses only the fraction of the current second (format ffff), so
            // separate calls can land on the same file and append to it.
            var file = "Berecht" + DateTime.Now.ToString("ffff") + ".csv";
            var strPath = Path.Combine(path, file);

            // Declare outside so it's accessible later in the method
            var wr = new CsvLogWriter(_enableFileLogging, strPath);

            // Kopf schreiben
            wr.WriteFileLine("Time; Methode; MitarbeiterID; Entitaet; Payload");
            wr.WriteCsvLine(
                "GetBerechtigungen",         // Methodenname
                MitarbeiterID,               // MitarbeiterID
                Entitaet,                    // Entitaet
                IDs.Concatenate(",")       // Alle IDs als CSV-Liste
            );

            #endregion

            // A copy is needed because QueryCache shrinks this list to the cache misses; the
            // params array stays untouched.
            var idList = IDs.ToList();

            var cache = QueryCache(MitarbeiterID, Entitaet, idList);
            wr.WriteCsvLine("Vom Cache", MitarbeiterID, Entitaet, wr.FormatDictionary(cache));

            // Receives only the IDs QueryCache left over. When all were cached the list is empty,
            // and each entity method returns before touching the database.
            var dbResult = QueryDBase(MitarbeiterID, Entitaet, idList);
            wr.WriteCsvLine("Von Db", MitarbeiterID, Entitaet, wr.FormatDictionary(dbResult));

            AddToCache(MitarbeiterID, Entitaet, dbResult);
            wr.WriteCsvLine("Nach AddToCache", MitarbeiterID, Entitaet, wr.FormatDictionary(cache));

            // The two dictionaries have disjoint keys, because cache hits were removed from idList
            // before QueryDBase ran, so ToDictionary meets no duplicate key.
            var combined = new[] { cache, dbResult }
                .SelectMany(d => d)
                .ToDictionary(p => p.Key, p => p.Value);

            wr.WriteCsvLine("Ergebnis", MitarbeiterID, Entitaet, wr.FormatDictionary(combined));

            return combined;
        }


        /// <summary>
        /// Dispatch is case-insensitive, as is the cache key. Unknown entity names get
        /// StandardBerechtigungen, while DMS_SECCOM always gets Keine.
        /// </summary>
        private static Dictionary<decimal, Berechtigungen> QueryDBase(decimal MitarbeiterID, string Entitaet,
                                                                        List<decimal> IDs)
        {
            switch (Entitaet.ToUpper())
            {
                case "KUNDEN":
                    return GetBerechtigungenKunden(IDs.ToList(), MitarbeiterID);
                case "PERSON":
                    return GetBerechtigungenPerson(IDs.ToList(), MitarbeiterID);
                case "EINNAHMEN":
                    return GetBerechtigungenEinnahmen(IDs.ToList(), MitarbeiterID);
                case "KUNDENKONTAKTE":
                    return GetBerechtigungKundenKontakte(IDs.ToList(), MitarbeiterID);
                case "VERTRAEGE":
                    return GetBerechtigungenVertrag(IDs.ToList(), MitarbeiterID);
                case "SERVICEAUFTRAG":
                    return GetBerechtigungenServiceauftrag(IDs.ToList(), MitarbeiterID);
                case "VERTRAGSPROZESSE":
                    return GetBerechtigungenVertragsprozesse(IDs.ToList(), MitarbeiterID);
                case "FREIGABE":
                    return GetBerechtigungenFreigabe(IDs.ToList(), MitarbeiterID);
                case "DOKMENUE":
                    return GetBerechtigungenDokMenue(IDs.ToList(), MitarbeiterID);
                case "GESPRAECHSPROTOKOLL":
                    return GetBerechtigungenGP(IDs.ToList(), MitarbeiterID);
                case "BER_BERATUNG":
                    return GetBerechtigungenBER_Beratung(IDs.ToList(), MitarbeiterID);
                case "BER_TERMIN":
                    return GetBerechtigungenBER_Termin(IDs.ToList(), MitarbeiterID);
                case "PRODUKT":
                    return GetBerechtigungenProdukt(IDs.ToList(), MitarbeiterID);
                // "SCHADEN" and "SB_SCHADEN" both lead to the same claim lookup.
                case "SCHADEN":
                    return GetBerechtigungenSchaden(IDs.ToList(), MitarbeiterID);
                case "SB_SCHADEN":
                    return GetBerechtigungenSchaden(IDs.ToList(), MitarbeiterID);
                case "MITARBEITER":
                    return GetBerechtigungenMitarbeiter(IDs.ToList(), MitarbeiterID);
                case "GESELLSCHAFT":
                    return GetBerechtigungenGesellschaft(IDs.ToList(), MitarbeiterID);
                case "DMS_SECCOM":
                    // Für diese Tabellen gibt es noch keine Berechtigungsprüfung
                    return IDs.ToDictionary(id => id, id => Berechtigungen.Keine);
                default:
                    return IDs.ToDictionary(id => id, id => StandardBerechtigungen);
            }
        }

        /// <summary>
        /// Allows only letters, digits and underscores, so a name can go between square brackets
        /// without escaping. "Kunden_2" passes, while "Kunden-2" or "a]b" throw ArgumentException.
        /// char.IsLetterOrDigit also accepts non-Latin letters such as umlauts.
        /// </summary>
        private static void ValidateSqlIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier))
                throw new ArgumentException($"SQL identifier is null or empty");

            foreach (var c in identifier)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    throw new ArgumentException($"Invalid character in SQL identifier: '{identifier}'");
            }
        }

        public static decimal NewId(DbConnection Connection, DbTransaction Transaction, string table, string IdField = "ID")
        {
            ValidateSqlIdentifier(table);
            ValidateSqlIdentifier(IdField);
            // Returns the largest ID plus one, or 1 for an empty table, because ISNULL turns the
            // missing maximum into 0. Example: IDs 1, 2 and 9 give 10.
            var strSQL = "SELECT ISNULL(MAX([" + IdField + "]), 0) + 1 FROM [" + table + "]";

            var nr = Connection.Execute(strSQL, Transaction);
            return Convert.ToDecimal(nr);
        }

        public static string NewNummer(DbConnection Connection, DbTransaction Transaction, string table,
                                        string NummerField = "Nummer")
        {
            ValidateSqlIdentifier(table);
            ValidateSqlIdentifier(NummerField);
            // Converts the number to decimal(15,0) so the maximum follows numeric order: "9" and
            // "10" give 11, whereas a text maximum would be "9". Values that cannot be converted
            // make the query fail.
            var strSQL = "SELECT ISNULL(MAX(CAST([" + NummerField + "] AS decimal(15,0))), 0) + 1 FROM [" + table + "]";

            var nr = Connection.Execute(strSQL, Transaction).ToString();
            return nr;
        }

        /// <summary>
        /// Computes the next ID and the next number in one query, by the same rules as NewId and
        /// NewNummer, and returns them as a tuple.
        /// </summary>
        public static (decimal Id, string Nummer)
                NewKeys(DbConnection Connection, DbTransaction Transaction, string table,
                        string NummerField = "Nummer", string IDField = "ID")
        {
            ValidateSqlIdentifier(table);
            ValidateSqlIdentifier(NummerField);
            ValidateSqlIdentifier(IDField);
            var strSQL = $@"
        SELECT ISNULL(MAX([{IDField}]), 0) + 1 As MaxID,
        ISNULL(MAX(CAST([{NummerField}] AS decimal(15,0))), 0) + 1 As MaxNummer
        FROM[{table}]";

            var dt = Connection.Fill(strSQL, Transaction);
            // Row 0 always exists, because an aggregate query without GROUP BY returns one row
            // even for an empty table.
            return (Convert.ToDecimal(dt.Rows[0][0]), dt.Rows[0][1].ToString());
        }

        /// <summary>
        /// Inserts or updates the Tabellen row for the table with the given maxima. When the name
        /// is missing, it inserts a row with a new ID from NewId; otherwise it updates MaxID and
        /// MaxNummer.
        /// </summary>
        public static void UpdateTabellen(DbConnection Connection, DbTransaction Transaction, string table,
                                            decimal MaxID, string MaxNummer)
        {
            var strSQL = "SELECT COUNT(*) FROM Tabellen WHERE Name=@Name";
            // The (int) cast relies on COUNT(*) coming back as a boxed int.
            int nr = (int)Connection.Execute(strSQL, Transaction, "@Name", table);
            if (nr == 0)
            {
                var newID = NewId(Connection, Transaction, "Tabellen", "ID");
                strSQL = "INSERT INTO Tabellen (ID, Name, MaxID, MaxNummer) VALUES(@ID, @Name, @MaxID, @MaxNummer)";
                Connection.Execute(strSQL, Transaction, "@ID", newID, "@Name", table, "@MaxID", MaxID, "@MaxNummer",
                    MaxNummer);
            }
            else
            {
                strSQL = "UPDATE Tabellen SET MaxID=@MaxID, MaxNummer=@MaxNummer WHERE Name=@Name";
                Connection.Execute(strSQL, Transaction, "@MaxID", MaxID, "@MaxNummer", MaxNummer, "@Name", table);
            }
        }

        #endregion
    }
}
