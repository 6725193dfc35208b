/*
 * Loads every contract that has a policy number, for the clients EigeneMandanten returns for a
 * given client, into a DataTable. It then recognizes an incoming contract by policy number and
 * current status and copies the matching row onto it. LoadVertraege fills the protected table dt
 * and the list VertraegeLookup, so it must run before Erkennen. Erkennen searches the list, then
 * fetches the full row from dt for RowToVertrag. Both policy numbers pass through Filter with
 * AllowedChars, so they are compared in the same form; all three methods are virtual and
 * VertrageManagerFonds overrides them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using NORDEREN.Sys;
using NORDEREN.Collections;
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;

namespace CaldeNex
{
  public class VertraegeManager
  {
    protected DataTable dt;

    /// <summary>
    /// Status rule for Erkennen; Ignorieren applies no status filter.
    /// </summary>
    public enum VertragsstatusVerhalten { Antrag, Vertrag, AntragVertrag, AntragPoliciert, Ignorieren, NichtAntragPoliciert };
    /// <summary>
    /// Display text for each of the six enum values.
    /// </summary>
    public static Dictionary<VertragsstatusVerhalten, String> BeschreibungVertragsstatusVerhalten = new Dictionary<VertragsstatusVerhalten, string>()
    {
      {VertragsstatusVerhalten.Antrag, "Antrag"},
      {VertragsstatusVerhalten.Vertrag, "Vertrag"},
      {VertragsstatusVerhalten.AntragVertrag, "Antrag/Vertrag"},
      {VertragsstatusVerhalten.AntragPoliciert, "Antrag/Policiert"},
      {VertragsstatusVerhalten.NichtAntragPoliciert, "Nicht Antrag/Policiert"},
      {VertragsstatusVerhalten.Ignorieren, "Ignorieren"},
    };

    /// <summary>
    /// ASCII letters and digits, passed to Filter for both the stored and the incoming policy
    /// number.
    /// </summary>
    protected static char[] AllowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();

    /// <summary>
    /// Laden aller Verträge in den Speicher.
    /// </summary>
    /// <param name="mandantenID"></param>
    public virtual void LoadVertraege(Decimal mandantenID, List<Action<DataTable>> normalisierungen)
    {
      // The decimal client IDs are joined by commas into the IN list of the query below.
      var mandanten = Alnolin.DBSpecial.Helper.Mandant.EigeneMandanten(mandantenID).Select(m => m.ID);

      // The status join keeps only status rows valid at the current server time. KB1 is the
      // advisor on the policyholder's customer record, and KB1_IsRegionalbestand is 1 when that
      // advisor's Taetigkeit is 'Regionalbestand'.
      string sql = @"
        SELECT v.ID, v.Policenummer AS PoliceNr, Antragsnummer, Antragsdatum, IsNull(Vermittlerprozente, 0) As VermProz, Einheiten, vs.Status, vi.Gruppe AS StatusGruppe,
        vn.Name AS VN_Name, vn.Vorname AS VN_Vorname, v.Zahlweise, v.Mandanten, v.Mitarbeiter2 AS AV2, kb1.ID AS KB1,
        v.Produkte AS Produkt, kp.KundenID, av1.Status As AV1Status, (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand
        FROM Vertraege AS v
        JOIN Vertragsstatus AS vs ON vs.Vertraege = v.ID
            AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN Person AS vn ON vn.ID = v.Person
        JOIN KundenPersonen AS kp ON kp.PersonID = vn.ID 
        JOIN Kunden AS vnK ON vnK.ID = kp.KundenID
        JOIN Mitarbeiter AS kb1 ON kb1.ID = vnK.Mitarbeiter
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        WHERE 1=1
        AND v.Policenummer IS NOT NULL 
        AND v.Policenummer != '' 
        AND v.Mandanten IN (" + mandanten.Concatenate(",") + ")";

      using (DbConnection con = ConnectionManager.GetConnection())
      {
        // dt is replaced on each call.
        dt = con.Fill(sql);
      }

      // normalisieren alles folgenden im Text
      foreach (DataRow dr in dt.Rows)
        dr["PoliceNr"] = dr["PoliceNr"].ToString().Filter(AllowedChars);

      // Caller normalizations run after the policy numbers are filtered and before the lookup is
      // built, so the lookup holds their final values; a null list is skipped.
      normalisierungen?.ForEach(n => n(dt));
      foreach (DataRow dr in dt.Rows)
        VertraegeLookup.Add((dr["PoliceNr"].ToString(), dr["Status"].ToString(), dr.fd("ID")));
    }

    /// <summary>
    /// Key columns of dt. Erkennen searches this list first and uses dt only to fetch the row of
    /// the found ID.
    /// </summary>
    private List<(string PoliceNr, string Status, decimal ID)> VertraegeLookup = new List<(string PoliceNr, string Status, decimal ID)>();

    /// <summary>
    /// Erkennung mit DataTable 
    /// </summary>
    /// <param name="v"></param>
    public virtual void Erkennen(Vertrag v, VertragsstatusVerhalten vv)
    {
      if (string.IsNullOrEmpty(v.Policenummer))
        throw new InvalidOperationException("Ohne Policennummer kann keine Erkennung stattfinden!");

      // Not inverts the status test: with Not false the row's status must be in the array, with
      // Not true it must not be. A null array accepts every status.
      var StatusFilter = vv switch
      {
        VertragsstatusVerhalten.Antrag => (Not: false, new string[] { "Antrag" }),
        VertragsstatusVerhalten.Vertrag => (Not: false, new string[] { "Vertrag" }),
        VertragsstatusVerhalten.AntragVertrag => (Not: false, new string[] { "Antrag", "Vertrag" }),
        VertragsstatusVerhalten.AntragPoliciert => (Not: false, new string[] { "Antrag", "Policiert" }),
        VertragsstatusVerhalten.NichtAntragPoliciert => (Not: true, new string[] { "Antrag", "Policiert" }),
        _ => (Not: false, null)
      };
      string strPolicenummer = v.Policenummer.Filter(AllowedChars);
      v.Erkennung = 0;

      // Needs LoadVertraege to have run first, since dt is set only there; with no loaded
      // contracts Erkennung stays 0.
      if (dt.Rows.Count > 0 && VertraegeLookup.Count > 0)
      {
        // Example: for NichtAntragPoliciert and a row in status Vertrag, Contains is false and
        // true != false passes; a row in status Antrag gives true != true and is skipped.
        var match = VertraegeLookup.Where(vl => vl.PoliceNr.Equali(strPolicenummer) && (StatusFilter.Item2==null || StatusFilter.Not != StatusFilter.Item2.Contains(vl.Status))).FirstOrDefault();

        // Without a match FirstOrDefault yields the default tuple (null, null, 0), and the ID
        // check below then skips the copy.
        var Policenummer = match.PoliceNr;
        var Status = match.Status;
        var ID = match.ID; 

        if (ID > 0)
        {
          // The lookup holds only number, status and ID, so the full row comes from dt.
          // RowToVertrag then overwrites the contract's fields, including Policenummer with the
          // stored filtered value.
          var row = dt.Select($"ID = {ID}").FirstOrDefault();
          if (row != null)
          {
            v.Erkennung = 1;
            RowToVertrag(row, v);
          }
        }
      }
    }

    /// <summary>
    /// Erstellt einen Vertrag aus einer DataRow heraus.
    /// </summary>
    /// <param name="row"></param>
    /// <param name="v"></param>
    protected virtual void RowToVertrag(DataRow row, Vertrag v)
    {
      // Copies every selected column onto v; a null row or contract leaves v unchanged. AV2 is
      // read as nullable, the other IDs as plain decimals.
      if (v != null && row != null)
      {
        v.ID = row.Get<decimal>("ID");
        v.Mandant = row.Get<decimal>("Mandanten");
        v.Policenummer = row["PoliceNr"].ToString();
        v.Antragsnummer = row["Antragsnummer"].ToString();
        v.Antragsdatum = row.Get<DateTime>("Antragsdatum");
        v.VermProz = row.Get<decimal>("VermProz", 0);
        v.StatusGruppe = row["StatusGruppe"].ToString();
        v.VN_Name = row["VN_Name"].ToString();
        v.VN_Vorname = row["VN_Vorname"].ToString();
        v.Zahlweise = row["Zahlweise"].ToString();
        v.Einheiten = row.Get<decimal>("Einheiten");
        v.KB1 = row.Get<decimal>("KB1");
        v.AV2 = row.Get<decimal?>("AV2");
        v.Produkt = row.Get<decimal>("Produkt");
        v.KundenID = row.fd("KundenID");
        v.AV1Status = row["AV1Status"].ToString();
        // Comes from the 1/0 CASE in the query.
        v.KB1_IsRegionalbestand = row.Get<bool>("KB1_IsRegionalbestand");
      }
    }
  }
}
