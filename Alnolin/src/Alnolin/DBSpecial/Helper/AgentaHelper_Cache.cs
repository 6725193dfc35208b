/*
 * Defines the cache's key and value types, plus a flat record used to export the cache. The key
 * combines employee ID, entity name and entity ID. It compares and hashes the name without regard
 * to case, so lookups with "Kunden" and "KUNDEN" reach one entry. The value keeps a permission
 * together with the time it was stored.
 */
using System;
using System.Collections.Concurrent;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Helper-Typen für Cache-Verwaltung
    /// </summary>
    public readonly struct CacheKey : IEquatable<CacheKey>
    {
        public readonly decimal MitarbeiterID;
        public readonly string Entitaet;
        public readonly decimal EntitaetID;

        public CacheKey(decimal mitarbeiterID, string entitaet, decimal entitaetID)
        {
            MitarbeiterID = mitarbeiterID;
            Entitaet = entitaet;
            EntitaetID = entitaetID;
        }

        /// <summary>
        /// Entity name compared without regard to case, as QueryDBase dispatches it, matching the
        /// string hash used below.
        /// </summary>
        public bool Equals(CacheKey other) =>
            MitarbeiterID == other.MitarbeiterID &&
            EntitaetID == other.EntitaetID &&
            string.Equals(Entitaet, other.Entitaet, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) =>
            obj is CacheKey other && Equals(other);

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so keys that compare equal also hash
        /// alike. The unchecked block lets the multiply-by-397 mixing wrap instead of throwing on
        /// overflow.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = MitarbeiterID.GetHashCode();
                hashCode = (hashCode * 397) ^ (Entitaet == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Entitaet));
                hashCode = (hashCode * 397) ^ EntitaetID.GetHashCode();
                return hashCode;
            }
        }
    }

    public class BerechtigungsCacheEntry
    {
        /// <summary>
        /// Time of storing. QueryCache and PruneCacheIfOld discard the entry once this lies more
        /// than four hours back.
        /// </summary>
        public DateTime Stand { get; set; }
        public Berechtigungen Berechtigungen { get; set; }

        public BerechtigungsCacheEntry(DateTime stand, Berechtigungen berechtigungen)
        {
            Stand = stand;
            this.Berechtigungen = berechtigungen;
        }
    }

    /// <summary>
    /// Flattened copy of one cache key and its value, produced by GetOldCache.
    /// </summary>
    public class OldCacheEntry
    {
        public DateTime Stand { get; set; }
        public decimal MitarbeiterID { get; set; }
        public string Entitaet { get; set; }
        public decimal EntitaetID { get; set; }
        public Berechtigungen Berechtigung { get; set; }

        public OldCacheEntry(DateTime stand, decimal mitarbeiterID, string entitaet, decimal entitaetID, Berechtigungen berechtigung)
        {
            Stand = stand;
            MitarbeiterID = mitarbeiterID;
            Entitaet = entitaet;
            EntitaetID = entitaetID;
            Berechtigung = berechtigung;
        }
    }
}
