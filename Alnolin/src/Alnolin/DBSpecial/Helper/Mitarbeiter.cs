/*
 * Describes employees (Mitarbeiter) read from the database, with a static cache keyed by employee
 * ID and guarded by one lock. The ID constructor loads a single row and stores itself in the
 * cache; the batch Load reads many IDs through a temporary table and caches each result;
 * MitarbeiterCache gives read access and snapshot enumeration. MitarbeiterHelper finds the
 * employees a user may see and offers accessors that, through Resolve, either reuse the cached
 * object or reload it. Direct-contract queries and a wrapper around the GP21 stored procedure work
 * on the same employee IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;
using NORDEREN.Collections;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Beschreibt einen Mitarbeiter.
    /// </summary>
    [Serializable]
    public class Mitarbeiter
    {
        /// <summary>
        /// Every read and write of _cache in this file happens inside lock(_cacheLock).
        /// </summary>
        private static readonly Dictionary<decimal, Mitarbeiter> _cache = new Dictionary<decimal, Mitarbeiter>();
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// TryGetValue only looks in the cache, while the indexer loads and stores a missing
        /// employee.
        /// </summary>
        public sealed class MitarbeiterCache : IEnumerable<KeyValuePair<decimal, Mitarbeiter>>
        {
            internal MitarbeiterCache() { }

            /// <summary>
            /// A miss here goes through GetOrAddFromCache and therefore queries the database and
            /// throws if the ID does not exist.
            /// </summary>
            public Mitarbeiter this[decimal id] => Mitarbeiter.GetOrAddFromCache(id);

            public bool TryGetValue(decimal id, out Mitarbeiter mitarbeiter)
            {
                lock (_cacheLock)
                {
                    return _cache.TryGetValue(id, out mitarbeiter);
                }
            }

            /// <summary>
            /// The entries are copied under the lock and then enumerated outside it, so callers
            /// iterate a fixed copy and other threads may keep adding entries meanwhile.
            /// </summary>
            public IEnumerator<KeyValuePair<decimal, Mitarbeiter>> GetEnumerator()
            {
                List<KeyValuePair<decimal, Mitarbeiter>> snapshot;
                lock (_cacheLock)
                {
                    snapshot = _cache.ToList();
                }
                return snapshot.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public static MitarbeiterCache Cache { get; } = new MitarbeiterCache();

        public decimal MitarbeiterID { get; set; }

        public string Vorname { get; private set; } = string.Empty;

        public string Name { get; private set; } = string.Empty;

        public string EMail { get; private set; } = string.Empty;

        public string Nummer { get; private set; } = string.Empty;

        /// <summary>
        /// Used by the batch Load, which fills the fields through RowToMitarbeiter without a
        /// database call per employee.
        /// </summary>
        public Mitarbeiter() { }

        /// <summary>
        /// Construktor
        /// </summary>
        /// <param name="MitarbeiterID">Agenta Mitarbeiter-ID</param>
        public Mitarbeiter(decimal MitarbeiterID)
        {
            // The ID must be set before Load, since the query filters on it.
            this.MitarbeiterID = MitarbeiterID;
            Load();
        }

        internal static Mitarbeiter GetOrAddFromCache(decimal id)
        {
            lock (_cacheLock)
            {
                if (!_cache.TryGetValue(id, out var existing))
                {
                    existing = new Mitarbeiter(id);
                    _cache[id] = existing;
                }
                return existing;
            }
        }

        /// <summary>
        /// Replaces any entry with the same ID, so the last object cached for an ID wins.
        /// </summary>
        internal static void CacheMitarbeiter(Mitarbeiter mitarbeiter)
        {
            lock (_cacheLock)
            {
                _cache[mitarbeiter.MitarbeiterID] = mitarbeiter;
            }
        }

        private void Load()
        {
            // The e-mail column is the Nummer of a MAKommunikation row whose Art starts with
            // 'E-Mail ge', or an empty string when there is none.
            string query =
                "SELECT " +
                "m.ID, m.Name, IsNull(m.Vorname, '') AS Vorname, m.Nummer, IsNull((SELECT TOP 1 Nummer FROM MAKommunikation WHERE Mitarbeiter=m.ID AND Art LIKE 'E-Mail ge%'), '') As EMail " +
                "FROM Mitarbeiter m WHERE m.ID = @MitarbeiterID";

            using (var conn = ConnectionManager.GetConnection())
            {
                var tab = conn.Fill(query, "@MitarbeiterID", MitarbeiterID);
                // Anything other than exactly one row, including no row, ends in an
                // ApplicationException.
                if (tab.Rows.Count == 1)
                    RowToMitarbeiter(tab.Rows[0], this);
                else
                    throw new ApplicationException($"Mitarbeiter nicht gefunden, ID={MitarbeiterID}");
                // Caching here means a reload through new Mitarbeiter(id) also replaces the cached
                // object for that ID.
                CacheMitarbeiter(this);
            }
        }

        private static void RowToMitarbeiter(DataRow row, Mitarbeiter m)
        {
            // The ID is taken from the row as well, which the batch Load relies on because its
            // objects start without one.
            m.MitarbeiterID = row.Get<decimal>("ID");
            m.Name = row.Get<string>("Name");
            m.Vorname = row.Get<string>("Vorname");
            m.Nummer = row.Get<string>("Nummer");
            m.EMail = row.Get<string>("EMail");
        }

        /// <summary>
        /// Lädt eine Liste der angegeben Mitarbeiter.
        /// </summary>
        public static List<Mitarbeiter> Load(params decimal[] MitarbeiterIDs)
        {
            var ret = new List<Mitarbeiter>();
            // A null or empty argument returns an empty list without opening a connection.
            if (MitarbeiterIDs == null || MitarbeiterIDs.Length == 0) return ret;
            // Duplicates are removed before injection, e.g. Load(3, 3, 5) sends only 3 and 5. IDs
            // with no matching row are left out of the result without error.
            MitarbeiterIDs = MitarbeiterIDs.Distinct().ToArray();
            string query =
                "SELECT " +
                "m.ID, m.Name, IsNull(m.Vorname, '') As Vorname, m.Nummer, IsNull((SELECT TOP 1 Nummer FROM MAKommunikation WHERE Mitarbeiter=m.ID AND Art LIKE 'E-Mail ge%'), '') As EMail " +
                "FROM Mitarbeiter m JOIN #tmpMitarbeiterIDs t ON t.ID = m.ID";

            using (var conn = ConnectionManager.GetConnection())
            {
                // The temporary table exists on this connection, so the Fill below has to use the
                // same conn.
                conn.Inject(MitarbeiterIDs, "#tmpMitarbeiterIDs", "ID");
                var tab = conn.Fill(query);
                foreach (DataRow row in tab.Rows)
                {
                    var m = new Mitarbeiter();
                    RowToMitarbeiter(row, m);
                    // Each batch-loaded object replaces any cached entry for its ID.
                    CacheMitarbeiter(m);
                    ret.Add(m);
                }
            }
            return ret;
        }

        /// <summary>
        /// Gibt als String Vorname, Name und Nummer in Klammern zurück.
        /// </summary>
        public override string ToString()
        {
            return Vorname + " " + Name + " (" + Nummer + ")";
        }

        /// <summary>
        /// Gibt Vorname und Name zurück.
        /// </summary>
        public string VollerName { get { return (Vorname.Trim() + " " + Name.Trim()).Trim(); } }

        /// <summary>
        /// Prüft ob der Mitarbeiter einen Direktvertrag mit der angegebenen Gesellschaft für die angegebene Sparte hat.
        /// </summary>
        public bool HatDirektvertrag(decimal GesellschaftsID, string Sparte)
        {
            // Counts direct contracts of this employee with the given company that are running
            // today, have SP=0, and cover either all branches ('Alle') or the group that the
            // branch number belongs to.
            string query = "SELECT COUNT(*) FROM Direktvertraege WHERE " +
                           " Mitarbeiter=@MID AND" +
                           " Gesellschaften=@GID AND" +
                           "    GETDATE() BETWEEN Beginn AND Ende AND" +
                           " SP=0 AND" +
                           "    (Spartengruppe='Alle' OR Spartengruppe IN (SELECT Gruppe FROM Sparten WHERE Nummer=@Sparte))";
            using (var conn = ConnectionManager.GetConnection())
            {
                // True as soon as at least one matching contract exists.
                return (int)conn.Execute(query,
                                       "@Sparte", Sparte,
                                       "@GID", GesellschaftsID,
                                       "@MID", MitarbeiterID) > 0;
            }
        }

        /// <summary>
        /// Liste der aktiven Direktvertragsmitarbeiter auswerten
        /// </summary>
        public static List<DVInfo> LadeDirektvertraege()
        {
            // Builds one DVInfo per (employee, company) pair among today's contracts and collects
            // the branch numbers they cover, with '*' standing for 'Alle'.
            var ret = new List<DVInfo>();
            using (var conn = ConnectionManager.GetConnection())
            {
                var tab = conn.Fill(@"
        SELECT Mitarbeiter, Gesellschaften, CASE WHEN Spartengruppe='Alle' THEN '*' ELSE Nummer END AS Sparte
        FROM Direktvertraege d LEFT JOIN Sparten s ON d.Spartengruppe = s.Gruppe
        WHERE GETDATE() BETWEEN Beginn AND Ende");

                foreach (DataRow row in tab.Rows)
                {
                    var m = (decimal)row["Mitarbeiter"];
                    var g = (decimal)row["Gesellschaften"];
                    // Eine Spartengruppe ohne Zeilen in Sparten (NULL aus dem LEFT JOIN) deckt keine Sparte ab.
                    var s = row["Sparte"] as string;

                    // Pairs are only added when no match exists, so SingleOrDefault never finds
                    // two. Example: rows (1,2,'A'), (1,2,'B'), (1,3,'*') give DVInfo(1,2){A,B} and
                    // DVInfo(1,3){*}.
                    var i = ret.SingleOrDefault(x => x.IsMatch(m, g));
                    if (i == null)
                        ret.Add(i = new DVInfo(m, g));
                    if (s != null)
                        i.Sparten.Add(s);
                }
                return ret;
            }
        }

        /// <summary>
        /// Sparten is a HashSet, so the same branch reached through several rows is stored once.
        /// </summary>
        public class DVInfo
        {
            public DVInfo(decimal m, decimal g)
            {
                MitarbeiterId = m;
                GesellschaftsId = g;
            }
            public HashSet<string> Sparten { get; set; } = new HashSet<string>();
            public decimal MitarbeiterId { get; set; }
            public decimal GesellschaftsId { get; set; }
            public bool IsMatch(decimal m, decimal g) => MitarbeiterId == m && GesellschaftsId == g;
        }

        /// <summary>
        /// Macht ein Agenta-Standardabfrage mit der GP21 Stored Procedure
        /// </summary>
        /// <param name="Mitarbeiter">Liste der Mitarbeiter</param>
        /// <param name="Monate">Monate bis zurück (Standard=21)</param>
        /// <param name="NegStatus">Liste der Vermittlungsstatus aus der der Vermittlungsstatus ausgenommen werden soll</param>
        /// <returns>DataTable</returns>
        public static DataTable GetGPX(List<decimal> Mitarbeiter, int Monate = 21, string NegStatus = "")
        {
            // Beispiel: EXEC GP21 '528, 579, 588', 21
            DataTable tab;
            using (var conn = ConnectionManager.GetConnection())
            {
                // The employee IDs go to GP21 as one comma-joined string parameter, as in the
                // example call above.
                tab = conn.FillEx("EXEC dbo.GP21 @Mitarbeiter, @Monate, @NegStatus", "@Mitarbeiter", Mitarbeiter.Concatenate(","), "@Monate", Monate, "@NegStatus", NegStatus);
            }
            return tab;
        }

        /// <summary>
        /// Forwards to MitarbeiterHelper with refresh left false, so the number comes from the
        /// cache when present.
        /// </summary>
        public static string GetNummer(decimal id) => MitarbeiterHelper.GetNummer(id);
        public static List<Mitarbeiter> GetMitarbeiter(string Username, decimal ExtranetMandant) => MitarbeiterHelper.GetMitarbeiter(Username, ExtranetMandant);
    }

    /// <summary>
    /// Static entry points for finding and reading employees, built on the Mitarbeiter cache.
    /// </summary>
    public static class MitarbeiterHelper
    {
        /// <summary>
        /// Sucht nach Mitarbeitern, die dem Kunden am nächsten sind. Zurückgegeben wird eine Liste der Mitarbeiter und der Kilometer- entfernung zum Kunden.
        /// </summary>
        public static List<(Mitarbeiter, int)> SucheMitarbeiterNN(SuchMitarbeiter suche, int anzahl) => new AgentaSuche().SucheMitarbeiterNN(suche, anzahl);

        /// <summary>
        /// Sucht nach Mitarbeitern in der Umgebung. Wird bei der Sparten_ID -1 angegeben, dann wird die Suche ausschließlich mit Spartenunabhängigen Punkten durchgeführt.
        /// </summary>
        public static List<(Mitarbeiter, int)> SucheMitarbeiterRadius(SuchMitarbeiter suche, int minpunkte) => new AgentaSuche().SucheMitarbeiterRadius(suche, minpunkte);

        /// <summary>
        /// Gibt alle Mitarbeiter zurück, die der Benutzer sehen darf. Das sind alle Mitarbeiter für die der Benutzer als
        /// Internetbetreuer oder Vorgesetzter eingetragen ist.
        /// </summary>
        public static List<Mitarbeiter> GetMitarbeiter(string username, decimal extranetMandant)
        {
            using (var conn = ConnectionManager.GetConnection())
            {
                // Three result sets are joined with UNION: employees whose current superior is a
                // person the user is entered for as 'Internet'/'InternetBetreuer', or is the
                // user's own MAID; employees of the tenants that extranetMandant may see (same
                // rule as MandantenHelper.EigeneMandanten, restricted to Vertrieb), but only if
                // the user holds one of the listed role types; and employees the user is
                // InternetBetreuer for, without status or Taetigkeit filters.
                var l = conn.ExecuteList<decimal>(@"
        -- Alle Mitarbeiter, bei denen der USER als Internetbetreuer oder Vorgesetzter eingetragen ist
        SELECT DISTINCT m1.id
        FROM   Mitarbeiter M1 LEFT JOIN Mitarbeiterzusatz MZ1 ON M1.ID = MZ1.Mitarbeiter, mitarbeiterstrukt MS      
        WHERE m1.Eintrittsdatum < GETDATE() AND m1.id = MS.mitarbeiter      
        AND MS.Beginn < GETDATE() AND MS.Ende > GETDATE() 
        AND m1.status in ('Aktiv','Passiv', 'Neu')     
        AND (MS.vorgesetzter in 
        (Select m2.id   
              From mitarbeiter m2, Mitarbeiterzusatz MZ          
              WHERE m2.ID=MZ.Mitarbeiter    
          AND MZ.Art in ('Internet','InternetBetreuer') and MZ.Wert=@Username  
              )   
            or MS.Vorgesetzter = (SELECT MAID FROM Usernamen WHERE Username = @Username)) 
        AND M1.Taetigkeit NOT IN ('Konto') 

        UNION 
          -- Berechtigungen aus Innendienst Berechtigungen für einen Mandanten
          SELECT DISTINCT Mitarbeiter.id
          FROM Mitarbeiter 
          WHERE Mitarbeiter.ID IN ( 
                    SELECT Mitarbeiter 
                    FROM MitarbeiterMandant mm 
                    WHERE mm.Mandant IN ( 
                              SELECT ID 
                              FROM Mandanten 
                              WHERE ( 
                                      ( 
                                            SELECT Art 
                                            FROM Mandanten 
                                            WHERE ID = @ExtranetMandant 
                                            ) <> 'Extern' 
                                      AND Art IN ('Vertrieb') 
                                      ) 
                                  OR (ID = @ExtranetMandant) 
                              ) 
                        AND Eintritt <= CURRENT_TIMESTAMP 
                        -- Benutzer muss Innendienst, Prov oder GF-Berechtigung haben
                        AND EXISTS (
                          SELECT u.MAID FROM Usernamen u 
                          JOIN UserRollen ur ON ur.Usernamen = u.ID 
                          AND ur.Rollentypen IN (21, 41, 43)
                          WHERE u.Username = @Username
                        )
                    ) 
          AND Mitarbeiter.status IN ('Aktiv', 'Passiv', 'Neu') 
          AND Mitarbeiter.Taetigkeit NOT IN ('Konto') 
    
          UNION  
          -- Mitarbeiter für die der USER als Internetbetreuer eingetragen ist... OHNE weitere Einschränkungen
          SELECT DISTINCT internetbetreuer.id
          FROM Mitarbeiter AS Internetbetreuer, Mitarbeiterzusatz InternetMZ 
          WHERE Internetbetreuer.ID = InternetMZ.Mitarbeiter 
          AND (InternetMZ.Art in ('InternetBetreuer')  
          AND InternetMZ.Wert = @Username) 
        
        ORDER BY 1", "@Username", username, "@ExtranetMandant", extranetMandant);

                // All found IDs are loaded in one batch query; the ORDER BY above is not carried
                // over, because Load returns rows in the order of its own join.
                return Mitarbeiter.Load(l.ToArray());
            }
        }

        // ========================================
        //   Schlanke Property-Accessoren
        // ========================================

        public static Mitarbeiter GetMitarbeiter(decimal id, bool refresh = false) => Resolve(id, refresh);
        /// <summary>
        /// Like the other accessors, this reloads from the database on each call when refresh is
        /// true.
        /// </summary>
        public static string GetVorname(decimal id, bool refresh = false) => Resolve(id, refresh).Vorname;
        public static string GetName(decimal id, bool refresh = false) => Resolve(id, refresh).Name;
        public static string GetVollerName(decimal id, bool refresh = false) => Resolve(id, refresh).VollerName;
        public static string GetNummer(decimal id, bool refresh = false) => Resolve(id, refresh).Nummer;
        public static string GetEMail(decimal id, bool refresh = false) => Resolve(id, refresh).EMail;

        // ========================================
        //   Interne Helfer
        // ========================================

        private static Mitarbeiter Resolve(decimal id, bool refresh)
        {
            // The cache is used only without refresh and only for a non-null entry.
            if (!refresh && Mitarbeiter.Cache.TryGetValue(id, out var cached) && cached != null)
                return cached;
            // With refresh the constructor reloads the row and, through Load, replaces the cached
            // entry; otherwise a miss is loaded and stored by GetOrAddFromCache. Both paths throw
            // for an unknown ID.
            return refresh ? new Mitarbeiter(id) : Mitarbeiter.GetOrAddFromCache(id);
        }
    }
}
