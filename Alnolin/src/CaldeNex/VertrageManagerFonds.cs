/*
 * Recognizes fund contracts by policy number together with WKN or ISIN. The constructor keeps the
 * import table. LoadVertraege copies that table's PoliceNr, ISIN and WKN columns into a global
 * temporary table and joins it on the same connection, so only contracts present in the import are
 * loaded into dt. Erkennen filters dt with a DataTable expression instead of the base lookup list,
 * and RowToVertrag adds WKN and ISIN to the base fields, so both need a VertragFond.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using NORDEREN.Sys;
using NORDEREN.Collections;
using NORDEREN.DB;
using System.Data.SqlClient;
using Alnolin.DBSpecial.Helper;

namespace CaldeNex
{
  /// <summary>
  /// Für Fondspoliken
  /// </summary>
  public class VertrageManagerFonds: VertraegeManager
  {
    /// <summary>
    /// Import rows from the constructor; CreateTempTable needs their PoliceNr, ISIN and WKN
    /// columns.
    /// </summary>
    protected DataTable Input = null;

    public VertrageManagerFonds(DataTable dt)
    {
      this.Input = dt;
    }

    private void CreateTempTable(DbConnection Connection)
    {
      // Widths start at 1 and grow to the longest string value, e.g. PoliceNr values "AB12" and
      // "X" give varchar(4).
      var lengths = new Dictionary<string, int> { { "PoliceNr", 1 }, { "ISIN", 1 }, { "WKN", 1 } };

      foreach (DataColumn dt in Input.Columns)
      {
        var colName = dt.ColumnName;
        // Only string values count. A column whose values are all null or non-string keeps the
        // width 1 given above.
        var values = Input.AsEnumerable().Select(row => row[colName]).OfType<string>();

        if (values != null && values.Count() > 0)
        {
          int max = values.Max(val => val.Length);
          lengths[colName] = max;
        }
      }

      // The table is dropped first if it exists, so each call holds only the current import; its
      // three columns take the widths computed above.
      string sql =
        "IF OBJECT_ID('tempdb..##ProvImport_Lookup', 'U') " +
        "IS NOT NULL DROP TABLE ##ProvImport_Lookup; " +
        "CREATE TABLE ##ProvImport_Lookup ( " +
        "	ID int PRIMARY KEY IDENTITY(1,1), " +
        "	DepotNr varchar({0}), " +
        "	Isin varchar({1}), " +
        "	Wkn varchar({2})); " +
        "CREATE INDEX idx1 ON ##ProvImport_Lookup(DepotNr); " +
        "CREATE INDEX idx2 ON ##ProvImport_Lookup(Isin); " +
        "CREATE INDEX idx3 ON ##ProvImport_Lookup(Wkn); ";

      sql = string.Format(sql, lengths["PoliceNr"], lengths["ISIN"], lengths["WKN"]);

      Connection.ExecuteNonQuery(sql);

      // SqlBulkCopy needs the connection to be a SqlConnection. Destination ordinal 0 is the
      // identity ID, so the import columns map to ordinals 1 to 3 (DepotNr, Isin, Wkn).
      using (SqlBulkCopy bc = new SqlBulkCopy(Connection as SqlConnection))
      {
        bc.ColumnMappings.Add(Input.Columns.IndexOf("PoliceNr"), 1);
        bc.ColumnMappings.Add(Input.Columns.IndexOf("ISIN"), 2);
        bc.ColumnMappings.Add(Input.Columns.IndexOf("WKN"), 3);

        bc.DestinationTableName = "##ProvImport_Lookup";
        bc.WriteToServer(Input);
      }
    }

    /// <summary>
    /// Only contracts whose raw policy number equals an imported DepotNr and whose product shares
    /// the WKN or ISIN are loaded; their numbers are then filtered as in the base class. VertraegeLookup
    /// is not filled.
    /// </summary>
    public override void LoadVertraege(Decimal mandantenID, List<Action<DataTable>> normalisierungen)
    {
      var mandanten = Alnolin.DBSpecial.Helper.Mandant.EigeneMandanten(mandantenID).Select(m => m.ID).ToList();

      // A contract appears once for each lookup row with its DepotNr and a matching WKN or ISIN,
      // so repeated import rows give repeated result rows. KB1 here is the advisor on the
      // contract's own customer record.
      string sql = @"
        SELECT v.ID, v.Policenummer AS PoliceNr, Antragsnummer, Antragsdatum, IsNull(Vermittlerprozente, 0) As VermProz, 
        Einheiten, vs.Status, vi.Gruppe AS StatusGruppe, vn.Name AS VN_Name, vn.Vorname AS VN_Vorname, v.Zahlweise, v.Mandanten, 
        p.WKN AS WKN, p.ISIN AS ISIN, v.Mitarbeiter2 AS AV2, k.Mitarbeiter AS KB1,
        v.Produkte AS Produkt, kp.KundenID, av1.Status As AV1Status, (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand
        FROM Vertraege AS v 
        JOIN Kunden AS k ON k.ID = v.Kunden
        JOIN Person AS vn ON vn.ID = v.Person
        JOIN KundenPersonen kp ON kp.PersonID=vn.ID
        JOIN Kunden AS vnK ON vnK.ID = kp.KundenID
        JOIN Mitarbeiter AS kb1 ON kb1.ID = vnK.Mitarbeiter
        JOIN Vertragsstatus AS vs ON vs.Vertraege = v.ID
          AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN ##ProvImport_Lookup AS sProv ON sProv.DepotNr = v.Policenummer 
        JOIN Produkte AS p ON p.ID = v.Produkte
          AND (p.WKN = sProv.Wkn OR p.ISIN = sProv.Isin)
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        WHERE v.Mandanten IN  (" + mandanten.Concatenate(",") + ")";

      using (DbConnection con = ConnectionManager.GetConnection())
      {
        // The temp table is created on the same open connection as the query. SQL Server drops a
        // global temporary table once the creating session ends, so both steps must stay inside
        // this using block.
        CreateTempTable(con);
        dt = con.Fill(sql);
      }

      // The join used the unfiltered number; filtering afterwards makes PoliceNr comparable with
      // the filtered number that Erkennen builds.
      foreach (DataRow dr in dt.Rows)
        dr["PoliceNr"] = dr["PoliceNr"].ToString().Filter(AllowedChars);

      normalisierungen?.ForEach(n => n(dt));
    }

    /// <summary>
    /// Erkennung mit DataTable.
    /// </summary>
    /// <param name="Vertrag"></param>
    public override void Erkennen(Vertrag Vertrag, VertragsstatusVerhalten vv)
    {
      // Same check as the base method, but raises ProvImportoException.
      if (string.IsNullOrEmpty(Vertrag.Policenummer))
        throw new ProvImportoException("Ohne Policennummer kann keine Erkennung stattfinden!");

      // The pattern checks the type and binds f, which supplies WKN and ISIN below.
      if (!(Vertrag is VertragFond f))
        throw new ProvImportoException("Es wird ein Fondvertrag benötigt."); 

      // Status rules become DataTable expression fragments; Ignorieren gives an empty string, so
      // no status clause is appended.
      var  StatusFilter = vv switch
      {
        VertragsstatusVerhalten.Antrag => "Status = 'Antrag'",
        VertragsstatusVerhalten.Vertrag => "Status = 'Vertrag'",
        VertragsstatusVerhalten.AntragVertrag => "(Status = 'Antrag' OR Status = 'Vertrag')",
        VertragsstatusVerhalten.AntragPoliciert => "(Status = 'Antrag' OR Status = 'Policiert')",
        VertragsstatusVerhalten.NichtAntragPoliciert => "NOT (Status = 'Antrag' OR Status = 'Policiert')",
        _ => ""
      };

      string Policenummer = f.Policenummer.Filter(AllowedChars);
      // Reset, so an unmatched contract reports 0.
      f.Erkennung = 0;

      // Single quotes are doubled so the values stay inside their string literals; a null WKN or
      // ISIN becomes an empty literal, e.g. WKN = ''.
      string wkn = f.WKN?.Replace("'", "''");
      string isin = f.ISIN?.Replace("'", "''");

      // Example for Vertrag: PoliceNr = 'AB12' AND (WKN = 'W1' OR ISIN = 'I1')  AND Status =
      // 'Vertrag'. The first matching row wins.
      var dr = dt.Select($"PoliceNr = '{Policenummer}' AND (WKN = '{wkn}' OR ISIN = '{isin}') " + (string.IsNullOrWhiteSpace(StatusFilter) ? "" : " AND " + StatusFilter)).FirstOrDefault();

      if (dr != null)
      {
        f.Erkennung = 1;
        RowToVertrag(dr, f);
      }
    }

    protected override void RowToVertrag(DataRow row, Vertrag Vertrag)
    {
      // Base fields are copied first; WKN and ISIN follow, with DBNull turned into null.
      base.RowToVertrag(row, Vertrag);

      if (Vertrag != null && row != null)
      {
        // The cast gives null for anything but a VertragFond, so this path relies on callers
        // passing one, as Erkennen ensures.
        var v = Vertrag as VertragFond;

        // ContainsColumns guards tables without these columns; the fund query selects both.
        if (row.ContainsColumns("WKN"))
          v.WKN = row["WKN"] != DBNull.Value ? row["WKN"].ToString() : null;

        if (row.ContainsColumns("ISIN"))
          v.ISIN = row["ISIN"] != DBNull.Value ? row["ISIN"].ToString() : null;
      }
    }
  }
}
