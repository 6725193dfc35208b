/*
 * Collects outgoing commission rows during billing, writes them to the Provision table, and loads
 * already billed commission rows that stornos refer to. Save first drops rows whose release did
 * not bill successfully. It then bulk-inserts bookings and stornos in two passes inside the
 * caller's transaction, each pass with its own column mapping and its own block of IDs read from
 * the table. LadeStornos goes through the DataManager's shared contract table via SelectVidsSql
 * and fills Stornos, which stays null until then.
 */
using NORDEREN.Collections;
using NORDEREN.DB;
using NORDEREN.Sys;
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Alnolin.Abrechnung.Business
{
  public class AusgangsManager : ProvisionsManager
  {
    Dictionary<string, string> MappingMitStornos;
    Dictionary<string, string> MappingOhneStornos;
    /// <summary>
    /// Null until one of the LadeStornos overloads runs; DataManager's release constructor treats
    /// null and empty alike and loads again from its releases.
    /// </summary>
    internal IEnumerable<Ausgang> Stornos = null;

    List<Ausgang> Provisionen = new List<Ausgang>();
    public void Add(Ausgang p) => Provisionen.Add(p);

    public AusgangsManager(DataManager dm) : base(dm)
    {
      // Each string lists the table columns followed by the property names; the two strings differ
      // only in their last name, so storno rows take StornierteProvisionsart where bookings take
      // Provisionsart.
      var AlleSpalten = "Vertrag,    AbrechDatum,      provisionsart, Username, Mandanten,   GeldeingangMandant,      Provisionseingang, Umsatzsteuer, Mitarbeiter,   Brutto,          Netto,          Stornores,     Einheiten, Art,              Quelle, Rolle, id, abrechnungsart, VertragsID, Abrechnungsdatum, Provisionsart, Username, MandantenID, GeldeingangsmandantenID, FreigabeID,        Umsatzsteuer, MitarbeiterID, Bruttoprovision, Nettoprovision, Stornoreserve, Einheiten, Beteiligungsart2, Quelle, Rolle, ID, StornierteProvisionsart";
      var AlleSpaltenOhneStornos = "Vertrag,    AbrechDatum,      provisionsart, Username, Mandanten,   GeldeingangMandant,      Provisionseingang, Umsatzsteuer, Mitarbeiter,   Brutto,          Netto,          Stornores,     Einheiten, Art,              Quelle, Rolle, id, abrechnungsart, VertragsID, Abrechnungsdatum, Provisionsart, Username, MandantenID, GeldeingangsmandantenID, FreigabeID,        Umsatzsteuer, MitarbeiterID, Bruttoprovision, Nettoprovision, Stornoreserve, Einheiten, Beteiligungsart2, Quelle, Rolle, ID, Provisionsart";
      // The spaces only align the lists, so they are stripped before the names are used.
      AlleSpalten = AlleSpalten.Replace(" ", "");
      AlleSpaltenOhneStornos = AlleSpaltenOhneStornos.Replace(" ", "");

      MappingMitStornos = AlleSpalten.AsArray().ToDictionary2();
      MappingOhneStornos = AlleSpaltenOhneStornos.AsArray().ToDictionary2();
    }

    internal async Task Save(DbConnection Connection, DbTransaction Transaction, ConcurrentBag<decimal> ErfolgreicheFreigabeIDs)
    {
      int Alle = Provisionen.Count;
      // RemoveAll shrinks the stored list for good, so only rows whose release ID is in the bag
      // remain for this and any later Save.
      var Entfernte = Provisionen.RemoveAll(p => !ErfolgreicheFreigabeIDs.Contains(p.FreigabeID));
      Debug.WriteLine($"Save: Von {Alle} wurden {Entfernte} entfernt, sodass noch {Alle-Entfernte} Provisionen abzuspeichern sind");

      // This check runs before anything is written, so a row of another subtype throws instead of
      // being skipped silently, and the caller's transaction is rolled back.
      var KeineBuchungenUndKeineStornos = Provisionen.Where(p => !(p is Ausgangsbuchung) && !(p is Ausgangsstorno));
      if (KeineBuchungenUndKeineStornos.Count() != 0)
        throw new AbrechnungsException("Es gibt Provisionsdaten, bei denen es sich weder um Buchungen noch um Stornos handelt!");
      // Bookings go in before stornos, and each pass reads MAX(id) again inside the same
      // transaction, so the storno IDs follow the booking IDs.
      await Save<Ausgangsbuchung>(Connection, Transaction, Provisionen.Where(p => p is Ausgangsbuchung).ToList(), MappingOhneStornos);
      await Save<Ausgangsstorno>(Connection, Transaction, Provisionen.Where(p => p is Ausgangsstorno).ToList(), MappingMitStornos);
    }

    async Task Save<T>(DbConnection Connection, DbTransaction Transaction, List<Ausgang> Provisionen, Dictionary<string, string> Mapping) where T : Ausgang
    {
      Debug.WriteLine($"Ausgang Save Start ({Provisionen.Count} {typeof(T).Name})");
      // IsNull makes the first ID 1 on an empty table.
      string strSql = $"SELECT IsNull(MAX(id), 0)+1 FROM Provision";
      using (var cmd = Connection.CreateCommand())
      {
        cmd.CommandText = strSql;
        cmd.Transaction = Transaction;
        var PID = (decimal)await cmd.ExecuteScalarAsync();
        // Example: with MAX(id) = 100 and three rows, the rows get IDs 101, 102 and 103, and MaxID
        // in Tabellen is then set to 101 + 3 + 1 = 105.
        for (var i = 0; i < Provisionen.Count; i++) Provisionen[i].ID = PID + i;
        strSql = "UPDATE Tabellen SET MaxID = @maxid WHERE Name='Provision'";
        Connection.ExecuteNonQuery(strSql, Transaction, "@maxid", PID + Provisionen.Count + 1);
        using (var dt = CreateTransport(Provisionen.Cast<T>().ToList()))
        {
          // The mappings name Beteiligungsart2, not Beteiligungsart, so a copy of that column
          // converted to a single character is added when the source has it.
          if (dt.Columns.Contains("Beteiligungsart"))
          {
            var c = dt.Columns.Add("Beteiligungsart2", typeof(string));
            c.Expression = "Convert(Beteiligungsart, 'System.Char')";
          }

          // The mapping runs from column to property, the other way round to EingangsManager's.
          PrepareDezimalwerte(dt, Connection, Transaction, "Provision", Mapping, umgekehrt: true);
          await dt.BulkInsertAsync(Connection, "Provision", Transaction,
            Mapping: Mapping, MappingUmdrehen: true, CheckConstraints: true);

          Debug.WriteLine($"Ausgang Save Ende");
        }
      }
    }

    internal void LadeStornos(Freigabe[] freigaben)
    {
      DataTable dtVIDs = new DataTable();
      // Only storno releases are used, and duplicates as judged by FreigabeComparer are dropped
      // before their contract and storno IDs go into the temporary table.
      var VIDFreigabenMitStornos = freigaben.Where(f => f.IsStornoArt).Distinct(new FreigabeComparer());
      dtVIDs.CreateFromList(VIDFreigabenMitStornos.Select(f => new { f.VertragsID, f.StornoID }).ToList());
      using (var dbCon = ConnectionManager.GetConnection())
      {
        dbCon.Inject(dtVIDs, "#tmpStornos");
        // A row matches when it belongs to a listed contract and carries either that storno's
        // release or no release at all; only rows with a billing date are taken, in ID order.
        var strSQL = "SELECT p.ID, p.Mitarbeiter As MitarbeiterID, IsNull(p.Art, '') As Beteiligungsart, p.Brutto As Bruttoprovision, p.Stornores As Stornoreserve, p.Netto As Nettoprovision, p.Einheiten, p.Mandanten As MandantenID, p.Geldeingangmandant As GeldeingangsmandantenID, p.Provisionsart, p.Quelle, p.Rolle, p.Abrechdatum As Abrechnungsdatum, Vertrag As VertragsID, Provisionseingang As FreigabeID FROM Provision p INNER JOIN #tmpStornos t ON p.Vertrag=t.VertragsID AND (p.Provisionseingang=t.StornoID OR p.Provisionseingang IS NULL) WHERE NOT Abrechdatum IS NULL ORDER BY id";
        Stornos = dbCon.Fill(strSQL).ToObjects<Ausgang>();
      }
    }

    internal void LadeStornos()
    {
      // The contract IDs come from the DataManager's shared table, so this loads releases only for
      // the contracts that DataManager was built for.
      var strSqlEingangsIDs = $"SELECT e.ID FROM Provisionseingang e WHERE e.vertraege in (" + dm.SelectVidsSql + ")";
      List<decimal> Eingangsids;
      using (var dbCon = ConnectionManager.GetConnection())
      {
        Eingangsids = dbCon.ExecuteList<decimal>(String.Format(strSqlEingangsIDs), null, 60);
        var freigabenMitStornos = Freigabe.Laden(dbCon, Eingangsids.ToArray());
        LadeStornos(freigabenMitStornos);
      }
    }
  }
}
