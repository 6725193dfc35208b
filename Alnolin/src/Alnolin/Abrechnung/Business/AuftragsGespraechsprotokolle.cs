/*
 * Works out, for each customer, how far their recent conversation protocols are documented and
 * signed, and saves batches of commission releases into Provisionseingang. Lade runs the query
 * built by Sql and maps each customer's numeric status onto Kunde.GPStatus. SammelfreigabeSpeicher
 * reserves a block of IDs in the tabellen counter, fills a DataTable built by ErstelleDaten and
 * bulk-copies it inside the same serializable transaction. SPSammelfreigabe splits each contract's
 * monthly amount between Team1 and Team2, using a list of employees that its constructor loads.
 * The other two subclasses only add the phased processing step.
 */
using NORDEREN.Collections;
using NORDEREN.DB;
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace Alnolin.Abrechnung.Business
{
  internal static class AuftragsGespraechsprotokolle
  {
    /// <summary>
    /// Recomputed on every access from the current time, so two reads can differ slightly. It is
    /// the lower bound for DMS_Relation.Erstellt in the query.
    /// </summary>
    internal static DateTime MinDokumentdatum => DateTime.Now.AddMonths(-Vertrag.MAX_GP_ALTER);

    internal static Dictionary<decimal, Kunde.GPStatus> Lade(DbConnection connection, IEnumerable<decimal> kundenIDs)
    {
      // Duplicate customer IDs are removed, and every customer starts as Fehlt, so customers with
      // no matching rows keep that status.
      decimal[] ids = kundenIDs.Distinct().ToArray();
      Dictionary<decimal, Kunde.GPStatus> ergebnis = ids.ToDictionary(id => id, _ => Kunde.GPStatus.Fehlt);
      // With no IDs the method returns before building the SQL, which would otherwise contain an
      // empty IN list.
      if (ids.Length == 0) return ergebnis;

      using (DataTable tabelle = connection.Fill(Sql(ids), "@Alter", Vertrag.MAX_GP_ALTER, "@MinDatum", MinDokumentdatum))
      {
        // The query yields the codes 1, 2 or 3, which are cast straight to the enum, so its
        // underlying values must match those codes.
        foreach (DataRow zeile in tabelle.Rows) ergebnis[(decimal)zeile["Kunde"]] = (Kunde.GPStatus)Convert.ToInt32(zeile["Status"]);
        return ergebnis;
      }
    }

    internal static string Sql(decimal[] ids) => $@"
WITH Protokolle AS (
  SELECT Kunden AS Kunde, ID AS Pointer, 'Gespraechsprotokoll' AS Dokumentrelation, 'Gespraechsprotokoll' AS Signaturrelation
  FROM Gespraechsprotokoll WHERE Kunden IN ({ids.Concatenate(",")}) AND DATEDIFF(m, Datum, GETDATE()) <= @Alter
  UNION ALL
  SELECT b.Kunde, t.ID, 'BER_Termin', 'BER_Termin'
  FROM BER_Termin t JOIN BER_Beratung b ON b.ID=t.Beratung
  WHERE b.Kunde IN ({ids.Concatenate(",")}) AND DATEDIFF(m, t.Zeit, GETDATE()) <= @Alter
  UNION ALL
  SELECT b.Kunde, b.ID, 'BER_Beratung', 'BER_Beratung'
  FROM BER_Termin t JOIN BER_Beratung b ON b.ID=t.Beratung
  WHERE b.Kunde IN ({ids.Concatenate(",")}) AND DATEDIFF(m, t.Zeit, GETDATE()) <= @Alter
), Statuswerte AS (
  SELECT p.Kunde,
    CASE WHEN p.Pointer<=0 THEN
      CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r WHERE r.Relation=p.Dokumentrelation AND r.Erstellt > @MinDatum) THEN 1 ELSE 0 END
    ELSE
      CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r WHERE r.Relation=p.Dokumentrelation AND r.Pointer=p.Pointer AND r.Erstellt > @MinDatum) THEN 1 ELSE 0 END
    END AS Dokument,
    CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r JOIN DMS_Dokument d ON d.ID=r.Dokument WHERE r.Relation=p.Signaturrelation AND r.Pointer=p.Pointer AND d.Signiert>0) THEN 1 ELSE 0 END AS Signiert
  FROM Protokolle p
)
SELECT Kunde, CASE WHEN MAX(Dokument)=0 THEN 1 WHEN MAX(Signiert)=1 THEN 3 ELSE 2 END AS Status FROM Statuswerte GROUP BY Kunde";
  }

  internal static class SammelfreigabeSpeicher
  {
    /// <summary>
    /// Value in seconds, used for both the ID reservation command and the bulk copy.
    /// </summary>
    internal const int UebertragungsTimeout = 600;
    internal const SqlBulkCopyOptions BulkOptionen = SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.KeepNulls | SqlBulkCopyOptions.FireTriggers;

    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben, string username)
    {
      // The casts need the connection to be a SqlConnection and the transaction a SqlTransaction;
      // any other provider fails with InvalidCastException.
      Speichern(connection, freigaben, username, (daten, transaction) =>
      {
        using (System.Data.SqlClient.SqlBulkCopy bulkCopy = new System.Data.SqlClient.SqlBulkCopy(
          (System.Data.SqlClient.SqlConnection)connection, BulkOptionen, (System.Data.SqlClient.SqlTransaction)transaction))
        {
          bulkCopy.DestinationTableName = "Provisionseingang";
          bulkCopy.BulkCopyTimeout = UebertragungsTimeout;
          // Columns are mapped by name, so the destination table's column order does not matter.
          foreach (DataColumn spalte in daten.Columns) bulkCopy.ColumnMappings.Add(spalte.ColumnName, spalte.ColumnName);
          bulkCopy.WriteToServer(daten);
        }
      });
    }

    /// <summary>
    /// The transfer step is passed in, so the ID reservation and transaction handling can run with
    /// a different writer.
    /// </summary>
    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben, string username, Action<DataTable, DbTransaction> uebertrage)
    {
      // Releases whose team amounts are both zero are neither written nor given an ID or username.
      Freigabe[] sichtbareFreigaben = freigaben.Where(f => f.Team1Betrag != 0 || f.Team2Betrag != 0).ToArray();
      if (sichtbareFreigaben.Length == 0) return;

      using (DataTable daten = ErstelleDaten(sichtbareFreigaben, username))
      using (DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable))
      using (DbCommand command = connection.CreateCommand())
      {
        command.Transaction = transaction;
        // OUTPUT deleted.maxid returns the counter value before the increment. With maxid 100 and
        // three releases, the counter becomes 103 and the new IDs are 101, 102 and 103.
        command.CommandText = "UPDATE tabellen SET maxid=maxid+@Anzahl OUTPUT deleted.maxid WHERE name='Provisionseingang'";
        command.CommandTimeout = UebertragungsTimeout;
        DbParameter anzahl = command.CreateParameter();
        anzahl.ParameterName = "@Anzahl";
        anzahl.DbType = DbType.Int32;
        anzahl.Value = sichtbareFreigaben.Length;
        command.Parameters.Add(anzahl);
        decimal ersteId = (decimal)command.ExecuteScalar();
        // Row i matches sichtbareFreigaben[i] because ErstelleDaten adds exactly one row per
        // release, in input order.
        for (int i = 0; i < sichtbareFreigaben.Length; i++) daten.Rows[i]["ID"] = ersteId + i + 1m;

        // If the transfer throws, the transaction is disposed without Commit and rolls back,
        // including the counter increment. The releases keep their old ID and Username, because
        // both are set only after the commit.
        uebertrage(daten, transaction);
        transaction.Commit();
        for (int i = 0; i < sichtbareFreigaben.Length; i++)
        {
          sichtbareFreigaben[i].ID = ersteId + i + 1m;
          sichtbareFreigaben[i].Username = username;
        }
      }
    }

    /// <summary>
    /// Art and Username are strings, the three date columns are DateTime and all other columns are
    /// decimal.
    /// </summary>
    internal static DataTable ErstelleDaten(IReadOnlyList<Freigabe> freigaben, string username)
    {
      decimal wert;
      DataTable daten = new DataTable();
      foreach (string spaltenName in new[] { "ID", "Vertraege", "Art", "StornierteID", "Sollbetrag", "Istbetrag", "Team1", "Team2", "Override", "Faelligkeit", "Freigabedatum", "Abrechdatum", "Stornoprozente", "Username", "Abrechnungsnummer", "Mandanten", "Einheiten", "Auftrag" })
      {
        DataColumn spalte = daten.Columns.Add(spaltenName, spaltenName == "Art" || spaltenName == "Username" ? typeof(string) : spaltenName == "Faelligkeit" || spaltenName == "Freigabedatum" || spaltenName == "Abrechdatum" ? typeof(DateTime) : typeof(decimal));
        // Unspecified mode keeps the date values from being converted between local time and UTC.
        if (spalte.DataType == typeof(DateTime)) spalte.DateTimeMode = DataSetDateTime.Unspecified;
      }
      foreach (Freigabe freigabe in freigaben)
      {
        // The order of these values must match the column list above; ID stays null here and is
        // filled in by Speichern.
        object[] zeile = { null, freigabe.VertragsID, freigabe.Provisionsart, freigabe.StornoID, freigabe.SollBetrag, freigabe.IstBetrag, freigabe.Team1Betrag, freigabe.Team2Betrag, freigabe.Override, freigabe.Faelligkeit, freigabe.Freigabedatum, freigabe.Abrechnungsdatum, freigabe.Stornoprozente, username, freigabe.Abrechnungsnummer, freigabe.Abrechnungsmandant, freigabe.Einheiten, freigabe.Auftrag };
        for (int i = 0; i < zeile.Length; i++)
        {
          object wertObjekt = zeile[i];
          // null, DateTime.MinValue and decimal.MinValue all act as "no value" markers and are
          // stored as DBNull.
          if (wertObjekt == null || wertObjekt is DateTime dt && dt == DateTime.MinValue || wertObjekt is decimal d && d == decimal.MinValue) zeile[i] = DBNull.Value;
          else if (wertObjekt is decimal) zeile[i] = Math.Round(wert = (decimal)wertObjekt, daten.Columns[i].ColumnName switch { "Stornoprozente" => 4, "Sollbetrag" or "Istbetrag" or "Team1" or "Team2" or "Override" or "Einheiten" => 2, _ => 0 }, MidpointRounding.AwayFromZero);
        }
        daten.Rows.Add(zeile);
      }
      return daten;
    }
  }

  public class SPSammelfreigabe : Sammelfreigabe
  {
    /// <summary>
    /// IDs of the employees whose current career stage allows the split; TeileSP gives Team2 a
    /// share only when the contract's AV1 is in this list.
    /// </summary>
    private List<decimal> SPTeilung;

    /// <summary>
    /// Turns the formula's annual result into a monthly amount. It neither saves the release nor
    /// adds it to Freigaben.
    /// </summary>
    internal override Freigabe BerechneVorbereitet(Vertrag vertrag, decimal mandant, string provisionsart, Provisionsformel formel, Dictionary<string, string> konstanten, decimal abrechnungsnummer)
    {
      Freigabe freigabe = NeueFreigabe(vertrag, mandant, provisionsart);
      freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
      decimal betrag = Convert.ToDecimal(formel.CalcVorbereitet(vertrag.ID, formel.Ausgang, freigabe, konstanten)) / 12;
      TeileSP(freigabe, vertrag, betrag);
      freigabe.Abrechnungsnummer = abrechnungsnummer;
      return freigabe;
    }

    internal SPSammelfreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art, string Provisionsart, System.Data.Common.DbConnection Connection) : base(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart)
    {
      // Picks employees of the executing client whose stage is current today and belongs to a
      // career plan with SPTeilung set.
      const string sql = @"SELECT Mitarbeiter FROM Mitarbeiterstufe s INNER JOIN Karriereplan k ON k.ID=s.Karriereplan WHERE Mandanten=@MandantenID AND GETDATE() BETWEEN Beginn AND Ende AND SPTeilung=1";
      SPTeilung = Connection.Fill(sql, "@MandantenID", AusfuehrungsMandant).AsList<decimal>(0, false);
    }

    public override void AllesFreigeben(DbConnection Connection, string Username) => base.AllesFreigeben(Connection, Username);

    /// <summary>
    /// Uses the contract's own calculation; the overload below takes the calculator as a parameter.
    /// </summary>
    private protected override double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt) =>
      GibFrei(Connection, Username, vertrag, MandantenID, ProvisionsArt, (freigabe, formel) => vertrag.CalcAusgang(freigabe, formel));

    internal double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt, Func<Freigabe, Provisionsformel, double> calcAusgang)
    {
      if (vertrag == null) throw new VertragNotFoundException("Vertrag muss existieren!");

      // A new ID is drawn only when the run persists; otherwise the release stays without an ID.
      decimal? neueID = Persistieren ? AgentaHelper.GetNewID("Provisionseingang", Connection) : null;
      Freigabe freigabe = new Freigabe { ID = neueID, Provisionsart = ProvisionsArt, Vergleichsdatum = Jetzt, Abrechnungsmandant = MandantenID, Freigabedatum = Jetzt, Faelligkeit = Jetzt, VertragsID = vertrag.ID, Auftrag = Auftrag };
      // On a cache hit Vergleichsdatum stays Jetzt. Only on a miss is it moved to the application
      // date, and the formula loaded for that date.
      var formel = FormelCache.FirstOrDefault(pf => pf.Mandant == MandantenID && pf.ProvisionsArt == ProvisionsArt && pf.Produkt == vertrag.Produkt);
      if (formel == null)
      {
        freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
        formel = Provisionsformel.Laden(vertrag.Produkt, MandantenID, ProvisionsArt, freigabe.Vergleichsdatum);
      }

      decimal f_A_monatlich = Convert.ToDecimal(calcAusgang(freigabe, formel)) / 12;
      TeileSP(freigabe, vertrag, f_A_monatlich);
      // A settlement number is requested for every contract processed.
      freigabe.Abrechnungsnummer = NaechsteAbrechnungsnummer(Connection, MandantenID);

      // The else belongs to the inner if. Releases with both team amounts zero get no username and
      // are not saved, but are still added to Freigaben.
      if (freigabe.Team1Betrag != 0 || freigabe.Team2Betrag != 0)
        if (Persistieren) freigabe.Speichern(Connection, Username);
        else freigabe.Username = Username;
      Freigaben.Add(freigabe);

      // Returns the full monthly amount, whatever the team split.
      return Convert.ToDouble(freigabe.SollBetrag);
    }

    internal void TeileSP(Freigabe freigabe, Vertrag vertrag, decimal f_A_monatlich)
    {
      freigabe.SollBetrag = f_A_monatlich;
      freigabe.IstBetrag = f_A_monatlich;
      decimal vermittlerprozente = vertrag.Vermittlerprozente;
      if (!SPTeilung.Contains(vertrag.AV1)) vermittlerprozente = 0;
      // Example: an annual 1000 gives about 83.3333 per month; at 30 percent, Team2 is 24.99999…
      // rounded to 25.00.
      freigabe.Team2Betrag = decimal.Round(vermittlerprozente * freigabe.IstBetrag / 100, 2, MidpointRounding.AwayFromZero);
      // Team1 takes the unrounded remainder (58.3333… in the example), so the two shares always
      // sum exactly to IstBetrag.
      freigabe.Team1Betrag = freigabe.IstBetrag - freigabe.Team2Betrag;
      freigabe.Override = 0;
      freigabe.Einheiten = 0;
    }

    public override void Check(System.Data.Common.DbConnection Connection)
    {
      base.Check(Connection);
      // Messages produced by the base check are discarded, so only the provision problems found
      // below are reported.
      Meldungen.Clear();
      DataTable tab = Sammelfreigabe.GetFreigaben(Connection, VertragsIDs);
      Vertrag.ProvInfosAll all = Vertrag.CheckProvAll(Provisionsart, tab.AsList<decimal>("VID", false).ToArray());
      foreach (DataRow row in tab.Rows)
      {
        decimal vid = (decimal)row["VID"];
        string ANr = (string)row["ANr"];
        // Only PNr may be NULL; the other text columns are cast directly and would throw
        // InvalidCastException on DBNull.
        string PNr = DBNull.Value.Equals(row["PNr"]) ? "(unbekannt)" : (string)row["PNr"];
        string FDL = (string)row["FDL"];
        string Gesell = (string)row["Gesell"];
        string GNr = (string)row["GNr"];
        string Betreuer = (string)row["Betreuer"];
        string Sparte = (string)row["Sparte"];
        decimal Jahresbeitrag = row.Get<decimal>("Jahresbeitrag");
        // A contract missing from the check result is reported as not checked, rather than
        // silently passing.
        if (!all.VertragsProbleme.TryGetValue(vid, out var info))
        {
          AddMeldung(Meldungen, ANr, NICHT_GEPRUEFT, 0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte);
          continue;
        }
        info.Meldungen.ForEach(m =>
          AddMeldung(Meldungen, ANr, m.Text, 0, GNr, PNr, FDL, Status.Fehler, Gesell, Betreuer, Jahresbeitrag, Sparte));
      }
    }

    protected override void Process(System.Data.Common.DbConnection Connection, string Username)
    {
      // The base step runs first, then the phased processing.
      base.Process(Connection, Username);
      ProcessInPhasen(Connection, Username);
    }
  }

  public class LfpSammelfreigabe : Sammelfreigabe
  {
    internal LfpSammelfreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art, string Provisionsart, System.Data.Common.DbConnection Connection) :
      base(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart) { }

    protected override void Process(System.Data.Common.DbConnection Connection, string Username)
    {
      // Same order as in SPSammelfreigabe: base step, then phases.
      base.Process(Connection, Username);
      ProcessInPhasen(Connection, Username);
    }
  }

  public class KfzSammelFreigabe : Sammelfreigabe
  {
    internal KfzSammelFreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art, string Provisionsart, System.Data.Common.DbConnection Connection) : base(ID, AusfuehrungsMandant, Titel, Abfrage, Art, Provisionsart) { }

    protected override void Process(System.Data.Common.DbConnection Connection, string Username)
    {
      // Same order again: base step, then phased processing.
      base.Process(Connection, Username);
      ProcessInPhasen(Connection, Username);
    }
  }
}
