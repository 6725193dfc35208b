/*
 * Holds the shared state of the permission helper. This state is a process-wide cache of computed
 * permissions keyed by employee, entity name and ID, the role numbers the queries use, the
 * fallback permission for unknown entities, and an optional CSV trace writer. The lookup code in
 * the other parts of the class reads and fills the cache. A new writer is created for each lookup
 * and does nothing unless file logging is switched on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace Alnolin.DBSpecial.Helper
{
    public partial class AgentaHelper
    {
        /// <summary>
        /// Shared by all callers and threads. Each entry carries its own timestamp, and lookups
        /// treat entries older than four hours as gone.
        /// </summary>
        private static readonly ConcurrentDictionary<CacheKey, BerechtigungsCacheEntry> _Cache =
            new ConcurrentDictionary<CacheKey, BerechtigungsCacheEntry>();

        /// <summary>
        /// Taken when the cache is pruned by age or snapshotted. Single reads and writes go through
        /// the concurrent dictionary without it.
        /// </summary>
        private static object _lck = new object();

        /// <summary>
        /// The numbers are the role type IDs the queries compare with. Several queries also write
        /// 3, 10, 21, 22, 43 and 44 as SQL literals, so changing a value here does not change those
        /// literals.
        /// </summary>
        public enum Rollentyp
        {
            Geschaeftsfuehrung = 3,
            Geschaeftsleitung = 21,
            Innendienst = 41,
            Provision = 43,
            Fachreferent = 10,
            Extranet = 22,
            Login = 44
        }

        /// <summary>
        /// The cast sets every bit of the low 16. GetBerechtigungenSchaden grants this value
        /// wholesale to certain claims.
        /// </summary>
        public const Berechtigungen ALLE_BERECHTIGUNGEN = (Berechtigungen)0xFFFF;
        public const Berechtigungen KEINE_BERECHTIGUNGEN = Berechtigungen.Keine;

        /// <summary>
        /// Public and writable. QueryDBase gives this value to every ID of an entity name it
        /// doesn't recognise.
        /// </summary>
        public static Berechtigungen StandardBerechtigungen = Berechtigungen.Keine;

        /// <summary>
        /// Toggle file logging. Set AGENTA_ENABLE_LOG=1 environment variable to enable.
        /// </summary>
        private static readonly bool _enableFileLogging =
            string.Equals(Environment.GetEnvironmentVariable("AGENTA_ENABLE_LOG"), "1", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A new writer is built for each lookup. When disabled, every member returns at once, and
        /// any formatting or I/O error is swallowed, so logging cannot change a permission result.
        /// </summary>
        internal sealed class CsvLogWriter
        {
            private readonly bool _enabled;
            private string strPath;
            private readonly object _lck = new object();

            public CsvLogWriter(bool enabled, string strPath)
            {
                _enabled = enabled;
                this.strPath = strPath;
            }

            internal string FormatDictionary(Dictionary<decimal, Berechtigungen> d)
            {
                if (!_enabled) return "";
                try
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var kv in d)
                        sb.Append($"{kv.Key}: {kv.Value}, ");
                    // For {5: Lesen, 7: Keine} this yields "5: Lesen, 7: Keine". The trim removes
                    // the trailing separator.
                    return sb.ToString().Trim(' ', ',');
                }
                catch
                {
                    return "";
                }
            }

            internal void WriteFileLine(string line)
            {
                if (!_enabled) return;
                try
                {
                    // The lock belongs to one writer instance, so it only serializes appends made
                    // through the same writer.
                    lock (_lck)
                    {
                        File.AppendAllLines(strPath, new[] { line });
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Schreibt eine Zeile (Zeitstempel + alle Werte)
            internal void WriteCsvLine(params object[] werte)
            {
                if (!_enabled) return;
                try
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < werte.Length; i++)
                        sb.Append($";{werte[i]}");
                    WriteFileLine($"{DateTime.Now};{sb}");
                }
                catch { }
            }
        }
    }
}
