/*
 * Two database lookups. VertragsIndex loads all unsettled incoming commission rows once and then
 * answers, in memory, whether a contract id has an open entry of a given type. ServiceauftragCheck
 * queries which of the given contract ids have open follow-up tasks overdue by at least Frist
 * days.
 */
using NORDEREN.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Alnolin.Abrechnung.Business
{
    public sealed class VertragsIndex
    {
        private Entry[] ById;
        /// <summary>
        /// Maps each type string, ignoring case, to an index assigned in order of first appearance.
        /// </summary>
        private readonly Dictionary<string, byte> _map = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sort order shared by Load and the indexer; the binary search works only because both use
        /// it.
        /// </summary>
        private static readonly IComparer<Entry> Reihenfolge = Comparer<Entry>
            .Create((a,b) =>
            {
                int i = a.Id.CompareTo(b.Id);
                return i != 0 ? i : a.ProvArtId.CompareTo(b.ProvArtId);
            });

        /// <summary>
        /// Lädt alle nicht abgerechneten Provisionseingänge und bildet damit einen internen Index, der anschließend mit dem "[<u>id</u>, <u>provArt</u>]"-Indexer abgefragt werden kann.
        /// </summary>
        public void Load(DbConnection Connection)
        {
            var l = new List<Entry>(1_000_000);
            string q = "SELECT Vertraege, Art FROM Provisionseingang WITH (NOLOCK) WHERE Abrechdatum IS NULL";
            DataTable data = Connection.Fill(q);
            // Cleared so indices restart at 0 on reload; ById is replaced below.
            _map.Clear();

            foreach (DataRow item in data.Rows)
            {
                var id = (decimal)item["Vertraege"];
                var art = item["Art"].ToString();
                // E.g. types "A", "b", "a" map to 0, 1, 0.
                if (!_map.TryGetValue(art, out byte idx))
                    _map[art] = idx = (byte)_map.Count;
                l.Add(new Entry { Id = id, ProvArtId = idx });
            }

            ById = l.ToArray();
            // Duplicate pairs are kept; the binary search just finds one of them.
            Array.Sort(ById, Reihenfolge);
        }

        public bool this[decimal id, string ProvArt]
        {
            get
            {
                // An unknown type cannot be in the index, so no search is needed; Load must have
                // run first, otherwise ById is null.
                if (!_map.TryGetValue(ProvArt, out byte idx))
                    return false;
                return Array.BinarySearch(ById, new Entry { Id = id, ProvArtId = idx }, Reihenfolge) >= 0;
            }
        }

        private struct Entry { public decimal Id; public byte ProvArtId; }
    }
    public sealed class ServiceauftragCheck
    {
        public int Frist = 7;
        public const int MAX_SA_ALTER = 7;
        private readonly List<decimal> _vids;

        /// <summary>
        /// Duplicate ids are dropped, so passing the same id twice counts as one.
        /// </summary>
        public ServiceauftragCheck(params decimal[] VIDs) => _vids = new List<decimal>(VIDs.Distinct());

        public bool Ueberfaellig() 
        {
            // Exactly one distinct id is required.
            if (_vids.Count != 1)
                throw new InvalidOperationException("Ueberfaellig nur für Einzel-VID.");
            return Ueberfaellige().Contains(_vids[0]);
        }
        public HashSet<decimal> Ueberfaellige()
        {
            // No ids means no database round trip.
            if (_vids.Count == 0) return new HashSet<decimal>();
            // Overdue means not completed and due at least Frist days ago; with Frist 7, a task
            // due seven days ago counts and one due six days ago does not.
            var sql = "SELECT n.Vertraege " +
                      "FROM Nacharbeiten n " +
                      "WHERE ErledigtDatum IS NULL " +
                      "AND DateDiff(d, ErledigTermin, GetDate()) >= @u " +
                      "AND n.Vertraege IN (SELECT VID FROM #tmpUeberfaelligeVids)";
            using var conn = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection();
            // The ids go into a temporary table read by the IN subquery, so the query text does
            // not grow with the id count.
            conn.Inject(_vids, "#tmpUeberfaelligeVids", "VID");
            using IDataReader res = conn.ExecuteReader(sql, "@u", Frist);
            var set = new HashSet<decimal>();
            while (res.Read())
                set.Add(res.GetDecimal(0));
            return set;
        }
    }
}
