/*
 * Maps database rows of tenants (Mandanten) to Mandant objects and fills and reads the static
 * cache that Mandant exposes. EigeneMandanten asks the database which tenant IDs a logged-in
 * tenant may see and resolves each ID through Mandant.Cache. AlleMandanten reads every tenant and
 * all tenant settings in two queries, builds fresh objects, attaches their settings and registers
 * each one in the cache. The Get accessors all go through Resolve, so they share one rule: serve
 * the cached object unless refresh is requested.
 */
using System.Collections.Generic;
using System.Data;
using NORDEREN.DB;

namespace Alnolin.DBSpecial.Helper
{
    public static class MandantenHelper
    {
        /// <summary>
        /// Alle Mandanten, die der angegebene Mandant sehen darf. Berücksichtigt Konzerne, Externe Mandanten und die Art (Vertrieb).
        /// Wenn nurVertrieb=true, werden nur Mandanten der Art Vertrieb zurück gegeben, Konzern/Externe Mandanten werden unabhängig von nurVertrieb zurückgegeben.
        /// </summary>
        public static List<Mandant> EigeneMandanten(decimal mandantenId) => EigeneMandanten(mandantenId, true);
        /// <summary>
        /// The visibility rule lives entirely in the SQL below; this method only turns the matching
        /// IDs into cached Mandant objects in the query's order.
        /// </summary>
        public static List<Mandant> EigeneMandanten(decimal mandantenId, bool nurVertrieb)
        {
            using (var conn = ConnectionManager.GetConnection())
            {
                // A non-external login tenant sees every tenant whose Art is not 'Extern', limited
                // to Art 'Vertrieb' when nurVertrieb is true; an external login tenant fails the
                // first condition and gets only itself through the OR branch. Example: login 5
                // with Art 'Extern' gives [5], while login 5 with Art 'Vertrieb' and
                // nurVertrieb=true gives all Vertrieb tenants plus 5.
                var eigeneIDs = conn.Fill(@"SELECT ID FROM Mandanten WHERE ((SELECT Art FROM Mandanten WHERE ID=@AnmeldeMandant) <> 'Extern' AND Art<>'Extern' AND (@NurVertrieb=0 OR Art='Vertrieb')) OR ID=@AnmeldeMandant ORDER BY Name",
                    "@AnmeldeMandant", mandantenId, "@NurVertrieb", nurVertrieb)
                    .Columns["ID"].AsList<decimal>(false);

                var ret = new List<Mandant>();
                // The Name order from the query is kept, because each ID is appended in turn; a
                // cache lookup failure propagates out of the loop.
                foreach (var id in eigeneIDs)
                    ret.Add(Mandant.Cache[id]);
                return ret;
            }
        }

        /// <summary>
        /// Alle Mandanten.
        /// </summary>
        public static List<Mandant> AlleMandanten()
        {
            var ret = new List<Mandant>();
            using (var conn = ConnectionManager.GetConnection())
            {
                // Einstellungen holen um sie den Mandanten zuordnen zu können
                var einstellungenTab = conn.Fill(@"SELECT ea.Art, me.Wert, me.Mandanten FROM MandantenEinstellungen AS me JOIN EinstellungenArten AS ea ON ea.ID = me.Art");
                // Settings are grouped by tenant ID once, so each tenant row below gets its
                // settings by a dictionary lookup instead of a per-tenant query.
                var einstellungenLookup = BuildEinstellungenLookup(einstellungenTab);

                using (var mandConn = ConnectionManager.GetConnection())
                {
                    // Alle Mandanten holen
                    var mandTab = mandConn.Fill(@"SELECT Name, Nummer, IsNull(Hauptkonto, -1) AS Hauptkonto, IsNull(Holdingmandant, -1) AS Holdingmandant, Art, IsNull(Logoname, '') AS Logoname, IsNull(extranet, '') AS Extranet, IsNull(NameKurz, Nummer) AS NameKurz, Strasse, Hausnummer, Postleitzahl, Ort, IsNull(Telefon, '') AS Telefon, IsNull(Fax, '') AS Fax, IsNull(EMail, '') AS EMail, Umsatzsteuer, ISNULL(Abrechnungsbezeichnung, '') AS Abrechnungsbezeichnung, AbrechnungEMail, IsNull(HelpDesk, '') AS HelpDesk, IsNull(Sharepoint, '') AS Sharepoint, ISNULL(accaris, 0) AS Accaris, ID, IsNull(DmsEmail, '') AS DmsEmail FROM Mandanten");

                    // Each row yields a newly constructed Mandant rather than one taken from the
                    // cache.
                    foreach (DataRow row in mandTab.Rows)
                    {
                        var m = new Mandant((decimal)row["ID"], false);  // Einstellungen kommen von der Init-Query
                        m.PopulateFromRow(row);

                        // Einstellungen zuweisen, die für den Mandanten angelegt sind
                        if (einstellungenLookup.TryGetValue(m.ID, out var settings))
                            m.Einstellungen = new Dictionary<string, string>(settings);

                        // den Cache anwerfen
                        Mandant.CacheMandant(m);

                        // Because CacheMandant runs for every row, a call to AlleMandanten also
                        // replaces the cached object for every tenant ID it reads.
                        ret.Add(m);
                    }

                    return ret;
                }
            }
        }

        // ========================================
        //   Schlanke Property-Accessoren
        // ========================================

        public static string GetName(decimal id, bool refresh = false) => Resolve(id, refresh).Name;
        /// <summary>
        /// Each accessor runs its own Resolve, so with refresh=true every single property read
        /// builds a new Mandant for that call.
        /// </summary>
        public static string GetNummer(decimal id, bool refresh = false) => Resolve(id, refresh).Nummer;
        public static decimal GetHauptkonto(decimal id, bool refresh = false) => Resolve(id, refresh).Hauptkonto;
        public static decimal GetHoldingmandant(decimal id, bool refresh = false) => Resolve(id, refresh).Holdingmandant;
        public static string GetArt(decimal id, bool refresh = false) => Resolve(id, refresh).Art;
        public static string GetLogoname(decimal id, bool refresh = false) => Resolve(id, refresh).Logoname;
        public static string GetExtranet(decimal id, bool refresh = false) => Resolve(id, refresh).Extranet;
        public static string GetNameKurz(decimal id, bool refresh = false) => Resolve(id, refresh).NameKurz;
        public static string GetStrasse(decimal id, bool refresh = false) => Resolve(id, refresh).Strasse;
        public static string GetHausnummer(decimal id, bool refresh = false) => Resolve(id, refresh).Hausnummer;
        public static string GetPLZ(decimal id, bool refresh = false) => Resolve(id, refresh).PLZ;
        public static string GetOrt(decimal id, bool refresh = false) => Resolve(id, refresh).Ort;
        public static string GetTelefon(decimal id, bool refresh = false) => Resolve(id, refresh).Telefon;
        public static string GetFax(decimal id, bool refresh = false) => Resolve(id, refresh).Fax;
        public static string GetEMail(decimal id, bool refresh = false) => Resolve(id, refresh).EMail;
        public static string GetAbrechnungsEMail(decimal id, bool refresh = false) => Resolve(id, refresh).AbrechnungsEMail;
        public static string GetHelpDesk(decimal id, bool refresh = false) => Resolve(id, refresh).HelpDesk;
        public static string GetSharepoint(decimal id, bool refresh = false) => Resolve(id, refresh).Sharepoint;
        public static bool GetUmsatzsteuer(decimal id, bool refresh = false) => Resolve(id, refresh).Umsatzsteuer;
        public static bool GetAccaris(decimal id, bool refresh = false) => Resolve(id, refresh).Accaris;
        public static string GetDmsEmail(decimal id, bool refresh = false) => Resolve(id, refresh).DmsEmail;
        public static string GetAbrechnungsbezeichnung(decimal id, bool refresh = false) => Resolve(id, refresh).Abrechnungsbezeichnung;
        public static uint GetStoergruende(decimal id, bool refresh = false) => Resolve(id, refresh).Stoergruende;

        // ========================================
        //   Zusammengesetzte Properties
        // ========================================

        public static Dictionary<string, string> GetEinstellungen(decimal id, bool refresh = false) => new Dictionary<string, string>(Resolve(id, refresh).Einstellungen);

        // ========================================
        //   Komplettes Objekt
        // ========================================

        public static Mandant GetMandant(decimal id, bool refresh = false) => Resolve(id, refresh);

        // ========================================
        //   Interne Helfer
        // ========================================

        private static Mandant Resolve(decimal id, bool refresh)
        {
            // The cache is used only when refresh is false and it holds a non-null entry for the
            // ID.
            if (!refresh && Mandant.Cache.TryGetValue(id, out var cached) && cached != null)
                return cached;
            // With refresh a new Mandant is constructed directly and Resolve does not store it;
            // without refresh a missing entry is left to Mandant.GetOrAddFromCache.
            return refresh ? new Mandant(id, true) : Mandant.GetOrAddFromCache(id);
        }

        /// <summary>
        /// Groups the rows of the settings query into tenant ID → (setting type → value), e.g. rows
        /// (7,'Logo','a'), (7,'Farbe','b') give lookup[7] = {Logo:a, Farbe:b}.
        /// </summary>
        private static Dictionary<decimal, Dictionary<string, string>> BuildEinstellungenLookup(DataTable table)
        {
            var lookup = new Dictionary<decimal, Dictionary<string, string>>();
            foreach (DataRow row in table.Rows)
            {
                // Field<decimal> throws if the Mandanten column is DBNull, so a settings row
                // without a tenant stops the whole load.
                var mandantId = row.Field<decimal>("Mandanten");
                var art = row["Art"].ToString() ?? string.Empty;
                var wert = row["Wert"].ToString() ?? string.Empty;
                if (!lookup.TryGetValue(mandantId, out var dict))
                {
                    dict = new Dictionary<string, string>();
                    lookup[mandantId] = dict;
                }
                // If one tenant has two rows with the same Art, the later row overwrites the
                // earlier value.
                dict[art] = wert;
            }
            return lookup;
        }
    }
}
