/*
 * Loads a client record from the Mandanten table together with its key/value settings. Instances
 * are kept in a static dictionary shared by the whole process, and every access to it goes through
 * one lock. The Cache indexer loads and stores an entry on a miss, and a constructor call with
 * autoLoad stores itself after a successful load. List and name lookups are passed on to
 * MandantenHelper. The get* methods format address and contact text from the loaded fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NORDEREN.DB;
using Alnolin.DBSpecial;

namespace Alnolin.DBSpecial.Helper
{
    [Serializable]
    public class Mandant
    {
        /// <summary>
        /// NULLs are replaced in SQL where PopulateFromRow reads without a null check. Hauptkonto
        /// and Holdingmandant become -1, NameKurz falls back to Nummer, Accaris to 0, and many text
        /// columns to ''.
        /// </summary>
        internal const string MandantSelectSql =
            "SELECT Name, Nummer, IsNull(Hauptkonto, -1) AS Hauptkonto, IsNull(Holdingmandant, -1) AS Holdingmandant, Art, " +
            "IsNull(Logoname, '') AS Logoname, IsNull(extranet, '') AS Extranet, IsNull(NameKurz, Nummer) AS NameKurz, " +
            "Strasse, Hausnummer, Postleitzahl, Ort, IsNull(Telefon, '') AS Telefon, IsNull(Fax, '') AS Fax, IsNull(EMail, '') AS EMail, " +
            "Umsatzsteuer, ISNULL(Abrechnungsbezeichnung, '') AS Abrechnungsbezeichnung, AbrechnungEMail, " +
            "IsNull(HelpDesk, '') AS HelpDesk, IsNull(Sharepoint, '') AS Sharepoint, " +
            "ISNULL(accaris, 0) AS Accaris, ID, IsNull(DmsEmail, '') AS DmsEmail " +
            "FROM Mandanten";

        /// <summary>
        /// -1 is the value the SELECT substitutes for NULL and also the value before any load.
        /// </summary>
        public decimal Hauptkonto { get; private set; } = -1;

        public decimal Holdingmandant { get; private set; } = -1;

        public string Art { get; private set; } = string.Empty;
        public string Logoname { get; private set; } = string.Empty;
        public string Name { get; private set; } = string.Empty;
        public string Nummer { get; private set; } = string.Empty;
        public string Extranet { get; set; } = string.Empty;
        public string Strasse { get; set; } = string.Empty;
        public string Hausnummer { get; set; } = string.Empty;
        public string PLZ { get; set; } = string.Empty;
        public string Ort { get; set; } = string.Empty;
        public string Telefon { get; set; } = string.Empty;
        public string Fax { get; set; } = string.Empty;
        public string EMail { get; set; } = string.Empty;
        public string AbrechnungsEMail { get; private set; } = string.Empty;
        public string DmsEmail { get; private set; } = string.Empty;
        /// <summary>
        /// Filled by Load from MandantenEinstellungen; Stoergruende reads from it.
        /// </summary>
        public Dictionary<string, string> Einstellungen { get; internal set; } = new Dictionary<string, string>();
        public string Abrechnungsbezeichnung { get; private set; } = string.Empty;
        public string NameKurz { get; set; } = string.Empty;

        /// <summary>
        /// Shared by all instances and callers; every read and write holds _cacheLock.
        /// </summary>
        private static readonly Dictionary<decimal, Mandant> _cache = new Dictionary<decimal, Mandant>();
        private static readonly object _cacheLock = new object();

        public static MandantCache Cache { get; } = new MandantCache();

        public sealed class MandantCache : System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<decimal, Mandant>>
        {
            internal MandantCache() { }

            /// <summary>
            /// On a miss this loads from the database while holding the cache lock, so other
            /// threads wait for the load.
            /// </summary>
            public Mandant this[decimal id] => GetOrAddFromCache(id);

            public bool TryGetValue(decimal id, out Mandant mandant)
            {
                lock (_cacheLock) return _cache.TryGetValue(id, out mandant);
            }

            public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<decimal, Mandant>> GetEnumerator()
            {
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<decimal, Mandant>> snapshot;
                // Copies the entries under the lock so enumeration does not meet later changes.
                // Entries added afterwards are not part of the snapshot.
                lock (_cacheLock) snapshot = _cache.ToList();
                return snapshot.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// new Mandant(id) calls Load, which calls CacheMandant and takes _cacheLock again on the
        /// same thread. C# locks are re-entrant, so this does not block. An ID with no row is still
        /// cached here, holding only its ID and default values.
        /// </summary>
        internal static Mandant GetOrAddFromCache(decimal id)
        {
            lock (_cacheLock)
            {
                if (!_cache.TryGetValue(id, out Mandant mandant))
                {
                    mandant = new Mandant(id);
                    _cache[id] = mandant;
                }
                return mandant;
            }
        }

        /// <summary>
        /// Replaces any entry for the ID, so a newly constructed and loaded Mandant supersedes the
        /// one already cached.
        /// </summary>
        internal static void CacheMandant(Mandant mandant)
        {
            lock (_cacheLock)
            {
                _cache[mandant.ID] = mandant;
            }
        }

        public decimal ID { get; set; }

        /// <summary>
        /// Rückgabe 0xFFFFFFFF=keine Nutzeinschränkung
        /// </summary>
        public uint Stoergruende
        {
            get
            {
                // Every restriction bit is set when the setting is missing, empty or not a binary
                // string of at most 32 digits.
                if (!Einstellungen.TryGetValue("Störgründe", out string s)) return 0xFFFFFFFF;
                // "101" yields 5, while "102" or a string of 33 digits yields 0xFFFFFFFF.
                if (string.IsNullOrEmpty(s) || s.Any(c => !"01".Contains(c)) || s.Length > 32) return 0xFFFFFFFF;
                else return Convert.ToUInt32(s, 2);
            }
        }

        public string HelpDesk { get; private set; }
        public string Sharepoint { get; private set; }
        public bool Umsatzsteuer { get; private set; }

        public bool Accaris { get; private set; }

        /// <summary>
        /// With autoLoad false nothing is read or cached, and every field except ID keeps its
        /// default.
        /// </summary>
        public Mandant(decimal id, bool autoLoad = true)
        {
            ID = id;
            if (autoLoad) Load();
        }

        private void Load()
        {
            using (var cn = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection())
            {
                var tbl = cn.Fill(MandantSelectSql + " WHERE ID = @ID", "@ID", ID);

                // Without a row, Einstellungen stays empty and this method does not cache the
                // object.
                if (tbl.Rows.Count == 0) return;

                PopulateFromRow(tbl.Rows[0]);
                Einstellungen = GetMandantenEinstellungen();
                CacheMandant(this);
            }
        }

        /// <summary>
        /// Opens its own connection and reads the Art and Wert columns of this client's settings
        /// through AsDictionary.
        /// </summary>
        private Dictionary<string, string> GetMandantenEinstellungen()
        {
            var sql = "SELECT ea.Art, me.Wert FROM MandantenEinstellungen AS me JOIN EinstellungenArten AS ea ON ea.ID = me.Art WHERE me.Mandanten = @Mandant";
            using (var cn = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection())
            {
                var tbl = cn.Fill(sql, "@Mandant", ID);
                return tbl.AsDictionary<string, string>();
            }
        }
        internal void PopulateFromRow(DataRow row)
        {
            Name = row.Field<string>("Name") ?? string.Empty;
            Nummer = row.Field<string>("Nummer") ?? string.Empty;
            Hauptkonto = row.Field<decimal>("Hauptkonto");
            Holdingmandant = row.Field<decimal>("Holdingmandant");
            Art = row.Field<string>("Art") ?? string.Empty;
            Logoname = row.Field<string>("Logoname") ?? string.Empty;
            Extranet = row.Field<string>("Extranet") ?? string.Empty;
            NameKurz = row.Field<string>("NameKurz") ?? string.Empty;
            Strasse = row.Field<string>("Strasse") ?? string.Empty;
            Hausnummer = row.Field<string>("Hausnummer") ?? string.Empty;
            PLZ = row.Field<string>("Postleitzahl") ?? string.Empty;
            Ort = row.Field<string>("Ort") ?? string.Empty;
            Telefon = row.Field<string>("Telefon") ?? string.Empty;
            Fax = row.Field<string>("Fax") ?? string.Empty;
            EMail = row.Field<string>("EMail") ?? string.Empty;
            Umsatzsteuer = row.Field<bool>("Umsatzsteuer");
            Abrechnungsbezeichnung = row.Field<string>("Abrechnungsbezeichnung") ?? string.Empty;
            AbrechnungsEMail = row.Field<string>("AbrechnungEMail") ?? string.Empty;
            HelpDesk = row.Field<string>("HelpDesk");
            Sharepoint = row.Field<string>("Sharepoint");
            // Convert.ToBoolean accepts either a bit or a numeric column; any number other than 0
            // gives true.
            Accaris = Convert.ToBoolean(row["Accaris"]);
            ID = row.Field<decimal>("ID");
            DmsEmail = row.Field<string>("DmsEmail") ?? string.Empty;
        }

        /// <summary>
        /// Alle für den Mandanten verfügbaren Mandanten
        /// </summary>
        public static List<Mandant> EigeneMandanten(decimal mandantenId)
        {
            return MandantenHelper.EigeneMandanten(mandantenId);
        }

        /// <summary>
        /// Alle für den Mandanten verfügbaren Mandanten
        /// </summary>
        public static List<Mandant> EigeneMandanten(decimal mandantenId, bool nurVertrieb)
        {
            return MandantenHelper.EigeneMandanten(mandantenId, nurVertrieb);
        }

        /// <summary>
        /// Alle existierenden Mandanten
        /// </summary>
        public static List<Mandant> AlleMandanten()
        {
            return MandantenHelper.AlleMandanten();
        }

        public static string GetName(decimal id, bool refresh = false)
        {
            return MandantenHelper.GetName(id, refresh);
        }

        public static string GetNummer(decimal id, bool refresh = false)
        {
            return MandantenHelper.GetNummer(id, refresh);
        }

        public override string ToString()
        {
            return $"{Name} ({Nummer}) /{Art}";
        }

        /// <summary>
        /// The placeholders are Strasse, Hausnummer, PLZ and Ort in that order. A format using an
        /// index above {3} makes string.Format throw a FormatException.
        /// </summary>
        public string getAdresse(string Format = "{0} {1}<br/>{2} {3}")
        {
            return string.Format(Format, Strasse, Hausnummer, PLZ, Ort);
        }

        /// <summary>
        /// Like getAdresse with Name first, so indexes {0} to {4} are available.
        /// </summary>
        public string getAnschrift(string Format = "<b>{0}</b><br/>{1} {2}<br/>{3} {4}")
        {
            return string.Format(Format, Name, Strasse, Hausnummer, PLZ, Ort);
        }

        /// <summary>
        /// Telefon, Fax and EMail fill {0} to {2}; any higher index throws a FormatException.
        /// </summary>
        public string getKom(string Format = "Tel {0}<br/>Fax {1}<br/>to {2}")
        {
            return string.Format(Format, Telefon, Fax, EMail);
        }
    }
}
