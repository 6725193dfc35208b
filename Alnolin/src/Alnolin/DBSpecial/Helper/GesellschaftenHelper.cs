using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Lightweight helpers to read Gesellschaft data by ID.
    /// The Gesellschaft class is the canonical data holder; prefer it over simple string results.
    /// </summary>
    public static class GesellschaftenHelper
    {
        /// <summary>
        /// Holt die Gesellschaft (Nummer, Name, Art, Kurzbezeichnung, BaFin-Nummer).
        /// Refresh erzwingt einen DB-Read und aktualisiert den Cache.
        /// </summary>
        public static Gesellschaft GetGesellschaft(decimal id, bool refresh = false)
        {
            return Resolve(id, refresh);
        }

        public static string GetNummer(decimal id, bool refresh = false) => Resolve(id, refresh).Nummer;

        public static string GetName(decimal id, bool refresh = false) => Resolve(id, refresh).Name;

        public static string GetArt(decimal id, bool refresh = false) => Resolve(id, refresh).Art;

        public static string? GetKurzbezeichnung(decimal id, bool refresh = false) => Resolve(id, refresh).Kurzbezeichnung;

        public static string? GetBaFinNummer(decimal id, bool refresh = false) => Resolve(id, refresh).BaFinNummer;

        public static List<Gesellschaft> Load(params decimal[] ids)
        {
            return Gesellschaft.Load(ids);
        }


        /// <summary>
        /// Returns the raw table and does not touch the cache.
        /// </summary>
        public static DataTable GetAll()
        {
            using DbConnection conn = ConnectionManager.GetConnection();
            return conn.Fill("SELECT ID, Nummer, Name, Art, Kurzbezeichnung, BaFinNummer FROM Gesellschaften");
        }

        /// <summary>
        /// Without refresh, a cached instance is returned; with refresh, a new instance is always
        /// read from the database and replaces the cache entry, while callers holding the old
        /// instance keep stale values.
        /// </summary>
        private static Gesellschaft Resolve(decimal id, bool refresh)
        {
            // A cache hit avoids GetOrAddFromCache and its lock-held load.
            if (!refresh && Gesellschaft.Cache.TryGetValue(id, out var cached) && cached != null)
                return cached;

            return refresh
                ? new Gesellschaft(id, autoLoad: true)
                : Gesellschaft.GetOrAddFromCache(id);
        }
    }
}
