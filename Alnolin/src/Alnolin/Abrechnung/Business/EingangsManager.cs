/*
 * Collects incoming commission bookings (Eingang) in memory and writes them to GEProvision in one
 * bulk insert inside the caller's transaction. It also loads existing GEProvision rows that belong
 * to cancellation releases. Save first drops bookings whose release did not succeed. It then
 * numbers the rest from the table's current maximum ID, writes a counter into Tabellen, rounds
 * decimals and bulk-inserts through the Mapping built in the constructor. LadeStornos fills the
 * Stornos field and replaces it on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Alnolin.DBSpecial.Helper;
using NORDEREN.Sys;
using NORDEREN.Collections;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
    public class EingangsManager : ProvisionsManager
    {
        /// <summary>
        /// Keys are Eingang property names, used as transport-table columns; values are GEProvision
        /// column names. PrepareDezimalwerte and BulkInsertAsync both read the mapping this way.
        /// </summary>
        private readonly Dictionary<string, string> Mapping;

        private List<Eingang> Provisionen = new List<Eingang>();

        public void Add(Eingang p)
        {
            Provisionen.Add(p);
        }

        internal async Task Save(DbConnection Connection, DbTransaction Transaction, ConcurrentBag<decimal> ErfolgreicheFreigabeIDs)
        {
            Debug.WriteLine("Eingang Save Start");
            // Only bookings whose FreigabeID is in the set of successful releases are kept. The
            // removal changes the list itself, so anything read from Provisionen afterwards sees
            // the reduced list.
            Provisionen.RemoveAll(p => !ErfolgreicheFreigabeIDs.Contains(p.FreigabeID));
            string strSql = "SELECT IsNull(MAX(id), 0)+1 FROM GEProvision";
            using (DbCommand cmd = Connection.CreateCommand(strSql))
            {
                cmd.Transaction = Transaction;
                // An empty table gives 1; with a maximum ID of 41 and three bookings, the IDs
                // become 42, 43 and 44.
                decimal GEID = (decimal)await cmd.ExecuteScalarAsync();
                for (int i = 0; i < Provisionen.Count; i++)
                    Provisionen[i].ID = GEID + i;
                strSql = "UPDATE Tabellen SET MaxID = @maxid WHERE Name='GEProvision'";
                Connection.ExecuteNonQuery(strSql, Transaction, "@maxid", GEID + Provisionen.Count + 1);
                // IDs must be assigned before this point, because the transport table copies the
                // property values when it is created.
                using (DataTable dt = CreateTransport(Provisionen))
                {
                    PrepareDezimalwerte(dt, Connection, Transaction, "GEProvision", Mapping);
                    await dt.BulkInsertAsync(Connection, "GEProvision", Transaction, 240, Mapping);
                    Debug.WriteLine("Eingang Save Ende");
                }
            }
        }

        public EingangsManager(DataManager dm) : base(dm)
        {
            string rawMapping = "VertragsID, GesellschaftenID, Abrechnungsdatum, Provisionsart, Betrag, Username, MandantenID, GeldeingangsmandantenID, FreigabeID,        Umsatzsteuer, ID,Vertrag,    Gesellschaften,   AbrechDatum,      Art,           Betrag, Username, Mandanten,   GeldeingangMandant,      Provisionseingang, Umsatzsteuer, ID";
            // Spaces are stripped so the padded entries match property and column names exactly.
            rawMapping = rawMapping.Replace(" ", "");
            Mapping = rawMapping.AsArray().ToDictionary2();
        }

        internal IEnumerable<Eingang> Stornos;

        internal void LadeStornos(Freigabe[] freigaben)
        {
            DataTable dtFreigaben = new DataTable();
            // Two releases count as duplicates when both VertragsID and StornoID match, so each
            // pair is sent once.
            var filtered = freigaben.Where(f => f.IsStornoArt).Distinct(new FreigabeComparer());
            dtFreigaben.CreateFromList(filtered.Select(f => new { VertragsID = f.VertragsID, StornoID = f.StornoID }).ToList());
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                con.Inject(dtFreigaben, "#tmpStornos");
                // Column aliases match Eingang property names so ToObjects can fill them. Rows
                // with a null Provisionseingang match every StornoID of their contract.
                string strSql = "SELECT p.ID, p.Gesellschaften As GesellschaftenID, p.Art As Verteilungsart, p.Betrag, p.Umsatzsteuer, p.Mandanten As MandantenID, p.Geldeingangmandant As GeldeingangsmandantenID, p.Abrechdatum As Abrechnungsdatum, Vertrag As VertragsID, Provisionseingang As FreigabeID FROM GEProvision p INNER JOIN #tmpStornos t ON p.Vertrag=t.VertragsID AND (p.Provisionseingang=t.StornoID OR p.Provisionseingang IS NULL) ORDER BY ID";
                Stornos = con.Fill(strSql).ToObjects<Eingang>();
            }
        }

        internal void LadeStornos()
        {
            // The contract IDs come from the DataManager's SQL text, embedded as a subquery.
            string strSql = "SELECT e.ID FROM Provisionseingang e WHERE e.vertraege in (" + dm.SelectVidsSql + ")";
            using (DbConnection con = ConnectionManager.GetConnection())
            {
                var Ids = con.ExecuteList<decimal>(string.Format(strSql));
                var freigaben = Freigabe.Laden(con, Ids.ToArray());
                LadeStornos(freigaben);
            }
        }
    }
}
