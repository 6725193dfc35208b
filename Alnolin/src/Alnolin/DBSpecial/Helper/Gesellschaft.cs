/*
 * Loads company records from the Gesellschaften table by ID and keeps each loaded instance in one
 * process-wide dictionary guarded by a single lock. Single loads go through the constructor and
 * Load. Batch loads go through the static Load, which injects the IDs into a temp table and joins
 * it. Both paths end in PopulateFromRow and then CacheGesellschaft, so the newest read replaces
 * any cached entry. The static getters pass on to GesellschaftenHelper, and the nested Cache view
 * offers lookup, load-on-miss and snapshot enumeration over the same dictionary.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    public class Gesellschaft
    {
        private const string SelectSql = "SELECT ID, Nummer, Name, Art, Kurzbezeichnung, BaFinNummer FROM Gesellschaften";
        /// <summary>
        /// Keyed by ID; entries are added or replaced but never removed in this class, so instances
        /// stay for the lifetime of the process.
        /// </summary>
        private static readonly Dictionary<decimal, Gesellschaft> _cache = new Dictionary<decimal, Gesellschaft>();
        /// <summary>
        /// Guards every read and write of _cache, including those made through the nested
        /// GesellschaftCache.
        /// </summary>
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// Nummer
        /// </summary>
        public string Nummer { get; private set; } = string.Empty;

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Art
        /// </summary>
        public string Art { get; private set; } = string.Empty;



        /// <summary>
        /// With autoLoad false the instance holds only the ID and empty strings until
        /// PopulateFromRow fills it, which the batch Load relies on. With autoLoad true a missing
        /// row throws from the constructor.
        /// </summary>
        public Gesellschaft(decimal id, bool autoLoad = true)
        {
            ID = id;

            if (autoLoad)
                Load();
        }

        /// <summary>
        /// ID
        /// </summary>
        public decimal ID { get; private set; }

        /// <summary>
        /// Kurzbezeichnung
        /// </summary>
        public string? Kurzbezeichnung { get; private set; }

        /// <summary>
        /// BaFin-Nummer
        /// </summary>
        public string? BaFinNummer { get; private set; }



        /// <summary>
        /// The instance is cached only after it is fully populated, so a failed lookup leaves the
        /// cache untouched.
        /// </summary>
        private void Load()
        {
            using DbConnection conn = ConnectionManager.GetConnection();

            DataTable dt = conn.Fill("SELECT ID, Nummer, Name, Art, Kurzbezeichnung, BaFinNummer FROM Gesellschaften WHERE ID = @ID", "@ID", ID);

            if (dt.Rows.Count == 0)
                throw new ApplicationException(string.Format("Gesellschaft nicht gefunden, ID={0}", ID));

            PopulateFromRow(dt.Rows[0]);
            CacheGesellschaft(this);
        }

        /// <summary>
        /// Overwrites ID from the row as well. NULL text columns become empty strings, except
        /// Kurzbezeichnung and BaFinNummer, which stay null.
        /// </summary>
        internal void PopulateFromRow(DataRow row)
        {
            ID = row.Field<decimal>("ID");
            Nummer = row.Field<string>("Nummer") ?? string.Empty;
            Name = row.Field<string>("Name") ?? string.Empty;
            Art = row.Field<string>("Art") ?? string.Empty;
            Kurzbezeichnung = row.Field<string>("Kurzbezeichnung");

            var bafinValue = row["BaFinNummer"];
            // Convert.ToString accepts any column type, so a numeric BaFinNummer column still
            // becomes text, e.g. 123 gives "123".
            BaFinNummer = bafinValue == DBNull.Value ? null : Convert.ToString(bafinValue);
        }

        /// <summary>
        /// The database read runs while the lock is held, so other cache callers wait for it. The
        /// constructor re-enters the same lock through CacheGesellschaft, which the lock statement
        /// allows on the same thread.
        /// </summary>
        internal static Gesellschaft GetOrAddFromCache(decimal id)
        {
            lock (_cacheLock)
            {
                if (!_cache.TryGetValue(id, out Gesellschaft? gesellschaft))
                {
                    gesellschaft = new Gesellschaft(id, true);
                    _cache[id] = gesellschaft;
                }

                return gesellschaft;
            }
        }

        internal static void CacheGesellschaft(Gesellschaft gesellschaft)
        {
            lock (_cacheLock)
            {
                _cache[gesellschaft.ID] = gesellschaft;
            }
        }

        /// <summary>
        /// IDs with no matching row are left out without error, so the list can be shorter than the
        /// input, and its order follows the database result, not the argument order. Null or empty
        /// input returns an empty list without opening a connection.
        /// </summary>
        public static List<Gesellschaft> Load(params decimal[] IDs)
        {
            var ret = new List<Gesellschaft>();
            if (IDs == null || IDs.Length == 0) return ret;

            // Duplicates are removed before the temp table is filled, e.g. 5, 5, 7 becomes 5, 7,
            // so each company appears once.
            IDs = IDs.Distinct().ToArray();

            using DbConnection conn = ConnectionManager.GetConnection();

            conn.Inject(IDs, "#tmpGesellschaftIDs", "ID");

            DataTable dt = conn.Fill(
                @"SELECT g.ID, g.Nummer, g.Name, g.Art, g.Kurzbezeichnung, g.BaFinNummer 
                  FROM Gesellschaften g
                  JOIN #tmpGesellschaftIDs t ON t.ID = g.ID");

            foreach (DataRow row in dt.Rows)
            {
                // autoLoad false avoids a second query per row, since the row already carries
                // every column.
                var gesellschaft = new Gesellschaft((decimal)row["ID"], autoLoad: false);
                gesellschaft.PopulateFromRow(row);
                CacheGesellschaft(gesellschaft);
                ret.Add(gesellschaft);
            }

            return ret;
        }

        public override string ToString()
        {
            // Example: Name "Alpha", Nummer "12", Art "X" gives "Alpha (12) //X".
            return Name + " (" + Nummer + ") //" + Art;
        }


        /// <summary>
        /// Without refresh, a cached instance is returned, or one is loaded and cached. With
        /// refresh, a new instance is read and replaces the cache entry.
        /// </summary>
        public static string GetNummer(decimal id, bool refresh = false)
        {
            return GesellschaftenHelper.GetNummer(id, refresh);
        }


        public static string GetName(decimal id, bool refresh = false)
        {
            return GesellschaftenHelper.GetName(id, refresh);
        }

        public static string GetArt(decimal id, bool refresh = false)
        {
            return GesellschaftenHelper.GetArt(id, refresh);
        }


        /// <summary>
        /// May return null, because Kurzbezeichnung keeps a NULL column as null.
        /// </summary>
        public static string GetKurzbezeichnung(decimal id, bool refresh = false)
        {
            return GesellschaftenHelper.GetKurzbezeichnung(id, refresh);
        }


        /// <summary>
        /// May return null when the BaFinNummer column is NULL.
        /// </summary>
        public static string GetBaFinNummer(decimal id, bool refresh = false)
        {
            return GesellschaftenHelper.GetBaFinNummer(id, refresh);
        }

        public static GesellschaftCache Cache { get; } = new GesellschaftCache();

        public sealed class GesellschaftCache : IEnumerable<KeyValuePair<decimal, Gesellschaft>>
        {
            internal GesellschaftCache()
            {
            }

            /// <summary>
            /// Loads and caches on a miss, so an unknown ID throws ApplicationException.
            /// </summary>
            public Gesellschaft this[decimal id] => GetOrAddFromCache(id);

            /// <summary>
            /// Looks only at the dictionary and never queries the database.
            /// </summary>
            public bool TryGetValue(decimal id, out Gesellschaft gesellschaft)
            {
                lock (_cacheLock)
                {
                    return _cache.TryGetValue(id, out gesellschaft);
                }
            }

            public IEnumerator<KeyValuePair<decimal, Gesellschaft>> GetEnumerator()
            {
                List<KeyValuePair<decimal, Gesellschaft>> snapshot;
                lock (_cacheLock)
                {
                    // Copied under the lock so callers can enumerate while other threads add
                    // entries.
                    snapshot = _cache.ToList();
                }

                return snapshot.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
