/*
 * Represents a customer row joined with one chosen person and a legal-form flag, loaded by ID into
 * a process-wide cache guarded by one lock. The autoLoad constructor reads the row,
 * PopulateFromRow maps it and CacheKunde stores it, and GetOrAddFromCache combines these on a
 * miss. Most static and instance methods pass straight on to KundenHelper, KundenTransferHelper
 * and KundenAnalyticsHelper. GPIndex preloads protocols, appointments and signed-document pointers
 * for all customers once, then rates a customer from memory plus per-ID document counts and
 * returns a GPStatus.
 */
using NORDEREN.DB;
using Alnolin.DMS.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    [Serializable]
    public class Kunde
    {

        /// <summary>
        /// Each customer yields at most one row, because the person join keeps only the TOP 1
        /// linked person ordered by PersonArt ascending, with NULL treated as 1. A customer with no
        /// KundenPersonen link produces no row at all. Firma is 1 only for Typ 2, and
        /// JuristischePerson falls back to 0 when no Firmendetails or Rechtsform row matches.
        /// </summary>
        internal const string KundeSelectSql = @"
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
  ";

        /// <summary>
        /// Keyed by KID; entries are added or replaced but never removed here.
        /// </summary>
        private static readonly Dictionary<decimal, Kunde> _cache = new Dictionary<decimal, Kunde>();
        private static readonly object _cacheLock = new object();



        /// <summary>
        /// KNR
        /// </summary>
        public string KNR { get; set; } = string.Empty;

        /// <summary>
        /// Strasse
        /// </summary>
        public string Strasse { get; set; } = string.Empty;

        /// <summary>
        /// Nr
        /// </summary>
        public string Nr { get; set; } = string.Empty;

        /// <summary>
        /// Ort
        /// </summary>
        public string Ort { get; set; } = string.Empty;

        /// <summary>
        /// PLZ
        /// </summary>
        public string PLZ { get; set; } = string.Empty;

        /// <summary>
        /// PName
        /// </summary>
        public string PName { get; set; } = string.Empty;

        /// <summary>
        /// PVorname
        /// </summary>
        public string PVorname { get; set; } = string.Empty;

        /// <summary>
        /// Leaves KID at 0 and every text property empty; nothing is loaded or cached.
        /// </summary>
        public Kunde() { }

        /// <summary>
        /// With autoLoad true, a missing or unlinked customer throws InvalidOperationException.
        /// </summary>
        public Kunde(decimal kid, bool autoLoad = true)
        {
            KID = kid;

            if (autoLoad) Load();
        }

        /// <summary>
        /// Expects a row carrying the column aliases of KundeSelectSql. The instance is not added
        /// to the cache.
        /// </summary>
        public Kunde(DataRow row)
        {
            PopulateFromRow(row);
        }

        #region Properties

        /// <summary>
        /// ID
        /// </summary>
        public decimal KID { get; set; }

        /// <summary>
        /// PersonID
        /// </summary>
        public decimal? PersonID { get; set; }

        /// <summary>
        /// Firma
        /// </summary>
        public bool Firma { get; set; }

        /// <summary>
        /// Gesellschaftsform ist eine juristische Person.
        /// </summary>
        public bool JuristischePerson { get; set; }

        /// <summary>
        /// Erstkontakt
        /// </summary>
        public DateTime? Erstkontakt { get; set; }
        /// <summary>
        /// Not stored: each read calls KundenAnalyticsHelper.BavHaushalte for this KID again and is
        /// true when that call returns any element.
        /// </summary>
        public bool IstBavHaushalt
        {
            get
            {
                return KundenAnalyticsHelper.BavHaushalte(KID).Any();
            }
        }


        /// <summary>
        /// Blank parts leave inner double spaces, only the ends are trimmed.
        /// </summary>
        public string Adresse { get { return (Strasse + " " + Nr + " " + PLZ + " " + Ort).Trim(); } }


        #endregion
        private void Load()
        {
            using (DbConnection conn = ConnectionManager.GetConnection())
            {


                // Same query text as KundeSelectSql with a filter on k.ID.
                DataTable dt = conn.Fill(@"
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
   WHERE k.ID = @ID", "@ID", KID);

                // Zero rows also occur when the customer exists but has no linked person, because
                // of the inner joins.
                if (dt.Rows.Count == 0)
                    throw new InvalidOperationException($"Kunde {KID} wurde nicht gefunden.");

                PopulateFromRow(dt.Rows[0]);
                CacheKunde(this);
            }
        }

        /// <summary>
        /// Firma and JuristischePerson go through Convert.ToBoolean, so the 0/1 integers from the
        /// query map to false/true. A NULL JuristischePerson maps to false without converting.
        /// PersonID and Erstkontakt stay null when their column is NULL.
        /// </summary>
        internal void PopulateFromRow(DataRow row)
        {
            KID = row.Field<decimal>("KID");
            KNR = row.Field<string>("KNR") ?? string.Empty;
            Strasse = row.Field<string>("Strasse") ?? string.Empty;
            Nr = row.Field<string>("Nr") ?? string.Empty;
            Ort = row.Field<string>("Ort") ?? string.Empty;
            PLZ = row.Field<string>("PLZ") ?? string.Empty;
            PName = row.Field<string>("PName") ?? string.Empty;
            PVorname = row.Field<string>("PVorname") ?? string.Empty;
            Firma = Convert.ToBoolean(row["Firma"]);
            JuristischePerson = !row.IsNull("JuristischePerson") && Convert.ToBoolean(row["JuristischePerson"]);
            PersonID = row.Field<decimal?>("PersonID");
            Erstkontakt = row.Field<DateTime?>("Erstkontakt");
        }

        /// <summary>
        /// Loads while holding the lock, and the constructor re-enters it through CacheKunde on the
        /// same thread. If the load throws, nothing is stored.
        /// </summary>
        internal static Kunde GetOrAddFromCache(decimal id)
        {
            lock (_cacheLock)
            {
                if (!_cache.TryGetValue(id, out var kunde))
                {
                    kunde = new Kunde(id, true);
                    _cache[id] = kunde;
                }

                return kunde;
            }
        }

        internal static void CacheKunde(Kunde kunde)
        {
            lock (_cacheLock)
            {
                _cache[kunde.KID] = kunde;
            }
        }


        /// <summary>
        /// The argument type picks the helper: an array means customer IDs, while the
        /// single-decimal overload below takes an employee ID.
        /// </summary>
        public static List<Kunde> GetKunden(decimal[] ids)
        {
            return KundenHelper.GetKunden(ids);
        }

        public static List<Kunde> GetKunden(decimal mitarbeiterId)
        {
            return KundenHelper.GetKundenForMitarbeiter(mitarbeiterId);
        }

        /// <summary>
        /// Holt den Kunden mit Personaldaten (Refresh erzwingt DB-Read).
        /// </summary>
        public static Kunde GetKunde(decimal id, bool refresh = false) => KundenHelper.GetKunde(id, refresh);

        public static bool LetztePerson(DbConnection conn, decimal personenId, decimal kundenId, DbTransaction? t = null)
        {
            return KundenTransferHelper.LetztePerson(conn, personenId, kundenId, t);
        }




        public static IEnumerable<decimal> BavHaushalte(params decimal[] kids)
        {
            return KundenAnalyticsHelper.BavHaushalte(kids);
        }

        public static DateTime JuengstesGP(decimal kid)
        {
            return KundenAnalyticsHelper.JuengstesGP(kid);
        }

        /// <summary>
        /// maxAlter is a window in months and is passed unchanged to the helper.
        /// </summary>
        public static GPStatus GPOK(decimal kundenId, int maxAlter = 24)
        {
            return KundenAnalyticsHelper.GPOK(kundenId, maxAlter);
        }

        public GPStatus GPOK(int maxAlter = 24)
        {
            return KundenAnalyticsHelper.GPOK(KID, maxAlter);
        }

        /// <summary>
        /// Builds the whole index with several database queries; one index then answers lookups for
        /// any number of customers.
        /// </summary>
        public static GPIndex GetGPIndex(int maxAlter = 24)
        {
            return KundenAnalyticsHelper.GetGPIndex(maxAlter);
        }

        /// <summary>
        /// The dictionaries map a customer ID to protocol, appointment and consultation IDs inside
        /// the window. The three sets hold IDs that have at least one signed related document.
        /// </summary>
        public sealed class GPIndex
        {
            readonly DateTime _minDate;
            readonly Dictionary<decimal, List<decimal>> _gp = new Dictionary<decimal, List<decimal>>();
            readonly Dictionary<decimal, List<decimal>> _term = new Dictionary<decimal, List<decimal>>();
            readonly Dictionary<decimal, List<decimal>> _ber = new Dictionary<decimal, List<decimal>>();
            readonly HashSet<decimal> _signGP = new HashSet<decimal>();
            readonly HashSet<decimal> _signTERM = new HashSet<decimal>();
            readonly HashSet<decimal> _signBER = new HashSet<decimal>();

            public GPIndex(int maxAlter)
            {
                // _minDate is an exact point in time, maxAlter months before now, and is used for
                // document counts. The SQL filters below count calendar month boundaries instead,
                // so with maxAlter 24 they also keep a record from the first day of the month 24
                // months back.
                _minDate = DateTime.Now.AddMonths(-maxAlter);

                using DbConnection conn = ConnectionManager.GetConnection();

                using (var r = conn.ExecuteReader("SELECT Kunden, ID FROM Gespraechsprotokoll WHERE DATEDIFF(m, Datum, GETDATE()) <= @A", "@A", maxAlter))
                {
                    while (r.Read())
                    {
                        var kid = r.GetDecimal(0);
                        var gid = r.GetDecimal(1);
                        if (!_gp.TryGetValue(kid, out var list)) { list = new List<decimal>(); _gp[kid] = list; }
                        list.Add(gid);
                    }
                }

                // Each appointment row adds its ID to _term and its Beratung ID to _ber, so a
                // Beratung with several appointments appears once per appointment.
                using (var r = conn.ExecuteReader("SELECT b.Kunde, t.ID, b.ID FROM BER_Termin t JOIN BER_Beratung b ON b.ID=t.Beratung WHERE DATEDIFF(m, t.Zeit, GETDATE()) <= @A", "@A", maxAlter))
                {
                    while (r.Read())
                    {
                        var kid = r.GetDecimal(0);
                        var tid = r.GetDecimal(1);
                        var bid = r.GetDecimal(2);
                        if (!_term.TryGetValue(kid, out var list)) { list = new List<decimal>(); _term[kid] = list; }
                        list.Add(tid);
                        if (!_ber.TryGetValue(kid, out var listb)) { listb = new List<decimal>(); _ber[kid] = listb; }
                        listb.Add(bid);
                    }
                }

                // Signed pointers are loaded for all documents without a date limit; the window
                // applies only through the customer ID lists.
                var signedGp = conn.ExecuteList<decimal>(@"SELECT r.Pointer FROM DMS_Dokument d JOIN DMS_Relation r ON r.Dokument=d.ID WHERE d.Signiert>0 AND r.Relation='Gespraechsprotokoll'");
                foreach (var gid in signedGp) _signGP.Add(gid);

                var signedTerm = conn.ExecuteList<decimal>(@"SELECT r.Pointer FROM DMS_Dokument d JOIN DMS_Relation r ON r.Dokument=d.ID WHERE d.Signiert>0 AND r.Relation='BER_Termin'");
                foreach (var tid in signedTerm) _signTERM.Add(tid);

                var signedBer = conn.ExecuteList<decimal>(@"SELECT r.Pointer FROM DMS_Dokument d JOIN DMS_Relation r ON r.Dokument=d.ID WHERE d.Signiert>0 AND r.Relation='BER_Beratung'");
                foreach (var bid in signedBer) _signBER.Add(bid);
            }

            public GPStatus this[decimal kid]
            {
                get
                {
                    _gp.TryGetValue(kid, out var gpList);
                    _term.TryGetValue(kid, out var termList);
                    _ber.TryGetValue(kid, out var berList);

                    // Fehlt when no protocol and no appointment lies in the window. _ber is not
                    // checked, because it is filled only together with _term.
                    if ((gpList == null || gpList.Count == 0) && (termList == null || termList.Count == 0)) return GPStatus.Fehlt;
                    // DB when records exist but none has a document counted since _minDate. HasDoc
                    // may call Documents.AnzDokumente once per ID and stops at the first hit.
                    if (!HasDoc("Gespraechsprotokoll", gpList) && !HasDoc("BER_Termin", termList) && !HasDoc("BER_Beratung", berList)) return GPStatus.DB;
                    // Dok when documents exist but no listed ID has a signed one. Example: one
                    // protocol with an unsigned document in range plus one appointment with a
                    // signed document gives Signiert, even if that signed document is older than
                    // _minDate.
                    if (!IsSigned(gpList, _signGP) && !IsSigned(termList, _signTERM) && !IsSigned(berList, _signBER)) return GPStatus.Dok;
                    return GPStatus.Signiert;
                }
            }

            bool HasDoc(string rel, List<decimal>? ids)
            {
                if (ids == null) return false;
                for (int i = 0; i < ids.Count; i++)
                {
                    if (Documents.AnzDokumente(rel, ids[i], _minDate) > 0) return true;
                }
                return false;
            }

            static bool IsSigned(List<decimal>? ids, HashSet<decimal> signed)
            {
                if (ids == null) return false;
                for (int i = 0; i < ids.Count; i++) if (signed.Contains(ids[i])) return true;
                return false;
            }
        }

        /// <summary>
        /// Values rise in the order the indexer checks them: Fehlt &lt; DB &lt; Dok &lt; Signiert.
        /// The aliases share those numbers, e.g. OK and Angehaengt both equal Dok, so they compare
        /// as the same value.
        /// </summary>
        public enum GPStatus
        {
            Fehlt = 0,
            DB = 1,
            Dok = 2,
            Signiert = 3,
            OK = Dok,
            Beide = Signiert,
            Erstellt = DB,
            Angehaengt = Dok,
            Unterschrieben = Signiert,
        }


        public static bool HatDokument(decimal kundenId, Dokumenttyp dt)
        {
            return KundenAnalyticsHelper.HatDokument(kundenId, dt);
        }

        public bool HatDokument(Dokumenttyp dt)
        {
            return KundenAnalyticsHelper.HatDokument(KID, dt);
        }

        public static Dictionary<decimal, Dokumenttyp> GetDokumenttypen(params decimal[] kids)
        {
            return KundenAnalyticsHelper.GetDokumenttypen(kids);
        }

        /// <summary>
        /// Opens its own connection for the helper call and disposes it afterwards.
        /// </summary>
        public int GetAmpel()
        {
            using (DbConnection conn = ConnectionManager.GetConnection())
            {
                return KundenAnalyticsHelper.GetAmpel(KID, conn);
            }
        }

        public override string ToString()
        {
            // Only the ends are trimmed, e.g. PName "Muster", empty PVorname and KNR "7" give
            // "Muster  (7)" with two inner spaces.
            return (PName + " " + PVorname + " (" + KNR + ")").Trim();
        }

        /// <summary>
        /// anzahl defaults to 10 and is passed unchanged to KundenHelper.SucheKundenNN.
        /// </summary>
        public static List<(Kunde kunde, int passt)> Suche(SuchKunde suche, int anzahl = 10)
        {
            return KundenHelper.SucheKundenNN(suche, anzahl);
        }

        public static KundeCache Cache { get; } = new KundeCache();

        public sealed class KundeCache : IEnumerable<KeyValuePair<decimal, Kunde>>
        {
            internal KundeCache()
            {
            }

            /// <summary>
            /// Goes through KundenHelper.GetKunde without refresh, not through GetOrAddFromCache
            /// directly.
            /// </summary>
            public Kunde this[decimal id] => KundenHelper.GetKunde(id, refresh: false);

            /// <summary>
            /// Reads only the dictionary, without database access.
            /// </summary>
            public bool TryGetValue(decimal id, out Kunde kunde)
            {
                lock (_cacheLock)
                {
                    return _cache.TryGetValue(id, out kunde);
                }
            }

            public IEnumerator<KeyValuePair<decimal, Kunde>> GetEnumerator()
            {
                List<KeyValuePair<decimal, Kunde>> snapshot;
                lock (_cacheLock)
                {
                    // Copied under the lock so enumeration is not disturbed by entries other
                    // threads add meanwhile.
                    snapshot = _cache.ToList();
                }

                return snapshot.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
