/*
 * Vertrag loads contract rows for a batch of IDs, which a DataManager keeps in a database table
 * under a discriminator, and turns them into objects. It settles a release against the contract,
 * either as a cancellation or as a normal settlement, through the VertragsAbrechnung that is
 * current during the call. It also writes incoming and outgoing provision postings, and postings
 * written without a settlement date are the open Sollstellungen that the delete methods remove.
 * ProvInfosAll checks a set of contracts for eligibility: its constructor prefetches data into a
 * temp table and dictionaries, then Check, or BereitePruefungVor followed by CheckVorbereitet,
 * gathers the rest into Pruefdaten, and Pruefe records one ProvInfos per contract. Whether a check
 * runs depends on the Provisionsart listed for it in Pruefungen and on the ignore list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using NORDEREN.Collections;
using NORDEREN.DB;
using NORDEREN.Mathematik;
using NORDEREN.Sys;
using Alnolin.DBSpecial.Helper;
using Alnolin.DMS.Core;

namespace Alnolin.Abrechnung.Business
{
  /// <summary>
  /// Diese Klasse fasst die zur Provisionsabrechnung benötigten Vertragsdaten zusammen.
  /// </summary>
  public class Vertrag
  {
    /// <summary>
    /// Each member names one eligibility check of ProvInfosAll. It is used as a key into Pruefungen
    /// and is stored on every reported problem, so that callers can tell which check produced a
    /// message.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum CheckType
    {
      /// <summary>
      /// Nacharbeiten is the first member, so it is also the value a CheckType field holds when
      /// nothing was assigned to it.
      /// </summary>
      Nacharbeiten,
      GP,
      GPDok,
      SPAb,
      Regionalbestand,
      Vorlauf,
      Statusgruppe,
      Status,
      Conti,
      Spartengruppe,
      BetreuerMandant,
      Direktvertrag,
      FreigabeExistiert,
      GPSig,
      UnterlagenPrivat,
      UnterlagenBavHaushalt,
      UnterlagenUnternehmen,
      UnterlagenUnternehmen2,
      Beitragsfrei,
      Einmalbeitrag
    }

    /// <summary>
    /// Das jüngste Abrechnungsdatum bereits vorhandener Provisionen des Vertrags.
    /// System.DateTime.MaxValue bedeutet, dass dieses Datum nicht bekannt ist.
    /// </summary>
    private DateTime JuengsteProvision = DateTime.MaxValue;

    /// <summary>
    /// Serializes loading through LadeVertraege(DataManager), so only one such load opens a
    /// connection and fills contracts at a time.
    /// </summary>
    private static readonly object lck2 = new object();
    /// <summary>
    /// Serializes creating a DataManager for a list of IDs together with loading those contracts.
    /// Inside it, lck2 is taken, always in this order.
    /// </summary>
    private static readonly object lck3 = new object();
    /// <summary>
    /// Static lock, so formula evaluation in Provisionsberechnung runs one call at a time across
    /// all Vertrag instances.
    /// </summary>
    private static readonly object lck = new object();

    /// <summary>
    /// The DataManager shared by all contracts of one load. It is set by the row constructor and
    /// supplies formulas, percentages, staff, clients and settlement data to the instance methods.
    /// </summary>
    internal DataManager dm = null;

    /// <summary>
    /// Non-null only while Abrechnen runs. logFehler, NormA and StornA read it, so they work only
    /// inside a settlement.
    /// </summary>
    private VertragsAbrechnung AktuelleAbrechnung = null;

    /// <summary>
    /// Passed to GetGPIndex as the age limit when the GP index is loaded for the checks.
    /// </summary>
    public const int MAX_GP_ALTER = 24;

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 2.345 gives 2.35 and -2.345 gives
    /// -2.35, where the default rounding mode would give 2.34.
    /// </summary>
    public static decimal MR2(decimal x)
    {
      return Math.Round(x, 2, MidpointRounding.AwayFromZero);
    }

    #region "Selektion"

    /// <summary>
    /// Liefert die Sql-Anweisung zur Abfrage der Verträge für die Selektierten Vertrags-IDs.
    /// </summary>
    /// <param name="TableName">Name der Tabelle mit den zu selektierenden Vertrags-IDs.</param>
    /// <param name="Discriminator">Zu selektierender Discriminator-Wert.</param>
    private static string GetVertragsSql(string TableName, long Discriminator)
    {
      // Selects one row per contract whose ID is in the batch table with the given discriminator.
      // Missing values get defaults here: Mitarbeiter2 becomes -1, Zahlweise 'J', Endedatum falls
      // back to Beginndatum, and numbers become 0. Status and status group come from the status
      // row valid at GETDATE(). UeberSA counts open Nacharbeiten whose due date lies more than
      // seven days in the past. AltProvision is the latest Abrechdatum of the contract's Provision
      // rows, again limited to the batch table. The table name and discriminator are formatted
      // straight into the SQL text.
      return @"SELECT v.ID,
        v.Mitarbeiter,
        IsNull(v.Mitarbeiter2, -1) AS Mitarbeiter2,
        v.Antragsdatum,
        isnull(v.Beitrag, 0) AS Beitrag,
        Isnull(v.Zahlweise, 'J') AS Zahlweise,
        v.Produkte,
        v.Beginndatum,
        isnull(v.Endedatum, v.Beginndatum) AS Endedatum,
        v.Mandanten,
        Isnull(v.Einheiten, 0) AS Einheiten,
        v.Gesellschaften,
        v.Antragsnummer,
        s.Nummer AS Sparte,
        IsNull(v.Vermittlerprozente, 0) AS Vermittlerprozente,
        s.Gruppe,
        k.Mitarbeiter AS Betreuer,
        isnull(m.Hauptkonto, 0) AS Hauptkonto,
        IsNull(m.Holdingmandant, m.ID) AS HoldingMandant,
        IsNull(Wertungssumme, 0) AS Wertungssumme,
        Bilanzengruppe,
        GemeinsamVermittelt,
        Agenturnummer,
        DV1trotzAV2,
   (SELECT TOP 1 Status
    FROM vertragsstatus st
    WHERE st.vertraege = v.ID
    AND GETDATE() BETWEEN Datum AND GueltigBis) AS Vertragsstatus,
    k.ID AS Kunde,
   (SELECT TOP 1 i.Gruppe
    FROM vertragsstatus s
    INNER JOIN Vertragsstati i ON s.Status=i.Art
    WHERE s.Vertraege= v.ID
    AND GETDATE() BETWEEN s.Datum AND s.Gueltigbis) AS Statusgruppe,
   (SELECT COUNT(ID)
    FROM nacharbeiten n
    WHERE Erledigtdatum IS NULL
    AND DateDiff(d, n.Erledigtermin, GETDATE()) > 7
    AND n.Vertraege = v.ID) AS UeberSA,
      (SELECT MAX(p.Abrechdatum) " + string.Format(
        @"   FROM Provision p INNER JOIN {0} t ON t.VID=p.Vertrag AND t.Discriminator={1} ",
        TableName,
        Discriminator) +
      @"   WHERE p.Vertrag = v.ID
    GROUP BY p.Vertrag) AS AltProvision
FROM vertraege v
INNER JOIN Produkte p ON v.Produkte=p.ID
INNER JOIN Sparten s ON s.Nummer=p.Sparte
INNER JOIN Kunden k ON k.ID=v.Kunden
INNER JOIN Mandanten m ON m.ID=v.Mandanten " +
      string.Format(
        @"INNER JOIN {0} t ON t.VID=v.ID AND t.Discriminator={1}",
        TableName,
        Discriminator);
    }

    /// <summary>
    /// Gibt an, ob der Vertrag als 'Gemeinsam vermittelt' markiert ist.
    /// </summary>
    public bool GemeinsamVermittelt {get; private set; }

    /// <summary>
    /// Wird auf true gesetzt, wenn die Provision des DV1 komplett aufgeteilt werden soll, obwohl ein DV2 beteiligt ist.
    /// </summary>
    public bool DV1trotzAV2 { get; private set; }

    #endregion "Selektion"

    #region "Abrechnen"

    /// <summary>
    /// With no formula, both CalcEingang and CalcAusgang return 0 rather than failing. Otherwise
    /// the formula computes the amount for this contract's ID and the release.
    /// </summary>
    public double CalcEingang(Freigabe freigabe, Provisionsformel formel)
    {
      if (formel == null) return 0;
      return formel.CalcEingang(ID, freigabe);
    }

    public double CalcAusgang(Freigabe freigabe, Provisionsformel formel)
    {
      if (formel == null) return 0;
      return formel.CalcAusgang(ID, freigabe);
    }

    /// <summary>
    /// Reads this contract's flag from the DataManager's Antragsservices lookup, so dm must be set.
    /// </summary>
    public bool HatOffenenAntragsservice()
    {
      return dm.Antragsservices[ID];
    }

    /// <summary>
    /// Single-ID wrapper around ServiceauftragCheck, which UeberfaelligeServiceauftraege uses for
    /// whole lists.
    /// </summary>
    internal static bool HatUeberfaelligenServiceauftrag(decimal VID)
    {
      var check = new ServiceauftragCheck(new[] {VID});
      return check.Ueberfaellig();
    }

    /// <summary>
    /// Returns the subset of the given contract IDs that ServiceauftragCheck reports as overdue.
    /// Pruefe uses this subset for the Nacharbeiten check.
    /// </summary>
    internal static decimal[] UeberfaelligeServiceauftraege(params decimal[] VIDs)
    {
      var check = new ServiceauftragCheck(VIDs);
      return check.Ueberfaellige().ToArray();
    }

    /// <summary>
    /// Returns those of the given IDs that appear as LV_PoliceRef in versLV with Foerderungsart
    /// 'bav'. Pruefe skips every check for these contracts.
    /// </summary>
    internal static decimal[] GetBavVertraege(params decimal[] VIDs)
    {
      // The IDs are written into the SQL as numbers, so an empty array is answered without a query.
      if (VIDs.Length == 0) return VIDs;
      // The IDs are joined with commas into the IN list; they are numbers, not strings.
      var sql =
        $"SELECT l.LV_PoliceRef FROM versLV l WHERE l.LV_PoliceRef IN ({VIDs.Concatenate(",")}) AND l.LV_Foerderungsart='bav'";
      using (var cnn = ConnectionManager.GetConnection()) {
        return cnn.ExecuteList<decimal>(sql).ToArray();
      }
    }

    /// <summary>
    /// Speichert einen Provisionseingang zum Vertrag.
    /// </summary>
    public void EinnahmeSpeichern(Eingangsbuchung gp, string Username, bool AlsSollstellung = false)
    {
      // Updatedatum is filled by the database clock through getDate(), not by the caller.
      var sql = "INSERT INTO GEProvision (ID, Vertrag, Gesellschaften, Abrechdatum, Art, Betrag, Updatedatum, Username, Mandanten, Geldeingangmandant, Provisionseingang, Umsatzsteuer) VALUES (@ID, @Vertrag, @Gesellschaften, @Abrechdatum, @Art, @Betrag, getDate(), @Username, @Mandanten, @Geldeingangmandant, @Provisionseingang, @USt)";
      using (DbConnection cnn = ConnectionManager.GetConnection()) {
        // The new key is taken on the same connection that then runs the insert.
        var NeueID = AgentaHelper.GetNewID("GEProvision", cnn, null);
        DateTime? Abrechdatum = null;
        // A Sollstellung is stored with a NULL Abrechdatum. That NULL is the mark
        // SollstellungenLoeschen and AlleSollstellungenLoeschen use to find open postings.
        if (!AlsSollstellung) Abrechdatum = gp.Abrechnungsdatum;
        cnn.ExecuteNonQueryEx(sql, "@ID", NeueID, "@Vertrag", ID, "@Gesellschaften", gp.GesellschaftenID,
          "@Abrechdatum", Abrechdatum, "@Art", gp.Provisionsart, "@Betrag", gp.Betrag, "@Username", Username,
          "@Mandanten", gp.MandantenID, "@Geldeingangmandant", gp.GeldeingangsmandantenID,
          "@Provisionseingang", gp.FreigabeID, "@USt", gp.Umsatzsteuer);
      }
    }

    /// <summary>
    /// Speichert einen Provisionsausgang zum Vertrag.
    /// </summary>
    public void AusgabeSpeichern(Ausgangsbuchung a, string Username, bool AlsSollstellung = false)
    {
      // Outgoing counterpart of EinnahmeSpeichern. It writes one Provision row per
      // Ausgangsbuchung, with a NULL Abrechdatum when AlsSollstellung is true, so it stays
      // deletable as an open Sollstellung.
      var sql = "INSERT INTO Provision (ID, Vertrag, Abrechdatum, Mitarbeiter, Brutto, Stornores, Netto, Einheiten, Art, Provisionsart, Mandanten, Geldeingangmandant, Abrechnungsart, Provisionseingang, Username, Quelle, Rolle, Updatedatum, Umsatzsteuer)  VALUES (@ID, @Vertrag, @Abrechdatum, @Mitarbeiter, @Brutto, @Stornores, @Netto, @Einheiten, @Art, @Provisionsart, @Mandanten, @Geldeingangmandant, @Abrechnungsart, @Provisionseingang, @User, @Quelle, @Rolle, getDate(), @USt)";
      DateTime? Abrechdatum = null;
      if (!AlsSollstellung) Abrechdatum = a.Abrechnungsdatum;
      using (DbConnection cnn = ConnectionManager.GetConnection()) {
        var NeueID = AgentaHelper.GetNewID("Provision", cnn, null);
        // Art stores the Beteiligungsart enum cast to a single char, so its values must map to the
        // character codes kept in that column.
        cnn.ExecuteNonQueryEx(sql, "@ID", NeueID, "@Vertrag", ID, "@Abrechdatum", Abrechdatum,
          "@Mitarbeiter", a.MitarbeiterID, "@Brutto", a.Bruttoprovision, "@Stornores", a.Stornoreserve,
          "@Netto", a.Nettoprovision, "@Einheiten", a.Einheiten, "@Art", (char) a.Beteiligungsart,
          "@Provisionsart", a.Provisionsart, "@Mandanten", a.MandantenID,
          "@Geldeingangmandant", a.GeldeingangsmandantenID, "@Abrechnungsart", a.Provisionsart,
          "@Provisionseingang", a.FreigabeID, "@User", Username, "@USt", a.Umsatzsteuer,
          "@Quelle", a.Quelle, "@Rolle", a.Rolle);
      }
    }

    /// <summary>
    /// Both casts yield null when the current settlement is of the other kind. NormA is only read
    /// on the normal path and StornA only on the cancellation path.
    /// </summary>
    private NormalAbrechnung NormA => AktuelleAbrechnung as NormalAbrechnung;

    private StornoAbrechnung StornA => AktuelleAbrechnung as StornoAbrechnung;

    /// <summary>
    /// Uses "Abrechnung" as the user name written with the settlement.
    /// </summary>
    public VertragsAbrechnung Abrechnen(Freigabe freigabe, MandantenAbrechnung parent = null)
    {
      return Abrechnen(freigabe, parent, "Abrechnung");
    }

    /// <summary>
    /// Rechnet die Freigabe für den Vertrag ab, als Storno oder als normale Abrechnung.
    /// </summary>
    public VertragsAbrechnung Abrechnen(Freigabe freigabe, MandantenAbrechnung parent, string Username)
    {
      // Debug-only check. A release build continues and fails at the first dm access, which the
      // catch below turns into a FehlerAbrechnung.
      Debug.Assert(dm != null, "Abrechnung erfordert instanziierten DataManager (Vertrag.dm)!");
      try {
        // The kind of release decides the path: a cancellation reverses existing postings, while
        // any other release loads a formula and computes new amounts.
        if (freigabe.IsStornoArt) StornoAbrechnen();
        else NormalAbrechnen();
        // The return value is taken before the finally block clears AktuelleAbrechnung, so the
        // caller still gets the object.
        return AktuelleAbrechnung;
      }
      catch (Exception ex) {
        // Every exception is turned into a FehlerAbrechnung, so Abrechnen itself returns a result
        // instead of throwing for failures inside the settlement.
        return FehlerAbrechnungErstellen(ex);
      }
      finally {
        // Clearing the field lets the same Vertrag be settled again with another release; leftover
        // state would otherwise mix messages from two settlements.
        AktuelleAbrechnung = null;
      }

      // Logs the exception into the current settlement first, then copies every error and message
      // collected so far into a new FehlerAbrechnung. This runs before the finally block, while
      // AktuelleAbrechnung is still set.
      VertragsAbrechnung FehlerAbrechnungErstellen(Exception fehler)
      {
        if (fehler is AbrechnungsException) logFehler(fehler, freigabe, "Abrechnungsfehler");
        else logFehler(fehler, freigabe, "Unbekannter Fehler " + ExceptionEx.Info(fehler, 2, "<br />"));
        var erg = new FehlerAbrechnung(this, freigabe, fehler, null, Username);
        // Errors are copied as (exception, text) pairs so that the FehlerAbrechnung keeps the
        // original exception objects.
        foreach (var (FehlerEx, FehlerText) in AktuelleAbrechnung.GetFehler()) erg.AddFehler(FehlerEx, FehlerText);
        foreach (var Meldung in AktuelleAbrechnung.GetMeldungen()) erg.Melden(Meldung);
        return erg;
      }

      // Looks the formula up by Mandant, Produkt, Provisionsart and Vergleichsdatum. When none is
      // found it logs an error into the settlement and returns false, and NormalBerechnen then
      // stops without computing any amounts.
      bool FormelLaden()
      {
        NormA.provisionsformel = dm.Formeln[Mandant, Produkt, freigabe.Provisionsart, freigabe.Vergleichsdatum];
        if (NormA.provisionsformel == null) {
          logFehler(null, freigabe, "Vertrag kann nicht abgerechnet werden, da keine Provisionsformel gefunden wurde!");
          return false;
        }
        return true;
      }

      void NormalAbrechnen()
      {
        NormalVorbereiten();
        NormalBerechnen();
      }

      // Order matters: teams, then override, then incoming amounts, then lump sums, each step
      // working on the NormalAbrechnung and the formula loaded first.
      void NormalBerechnen()
      {
        if (!FormelLaden()) return;
        NormA.DoTeams();
        NormA.DoOverride();
        NormA.DoEingang(HoldingMandant, this, Gesellschaft);
        NormA.DoPauschal();
      }

      // The settlement object must exist before Melden is called, and the Vergleichsdatum must be
      // set before FormelLaden uses it to pick the formula.
      void NormalVorbereiten()
      {
        AktuelleAbrechnung = new NormalAbrechnung(this, freigabe, parent, Username);
        freigabe.SetzeVergleichsdatum(Antragsdatum);
        NormA.Melden($"Als Stichtag für die Freigabe wird der {freigabe.Vergleichsdatum:dd.MM.yy} verwendet.");
        // The DataManager's settlement date takes precedence; DateTime.Now is used only when none
        // was given when the contracts were loaded.
        freigabe.Abrechnungsdatum = dm.Abrechnungsdatum ?? DateTime.Now;
      }

      // A cancellation does not look up a formula. It only collects postings from the DataManager
      // that belong to this contract and to the release being cancelled.
      void StornoAbrechnen()
      {
        AktuelleAbrechnung = new StornoAbrechnung(this, freigabe, parent, Username);
        freigabe.Abrechnungsdatum = dm.Abrechnungsdatum ?? DateTime.Now;
        EingaengeStornieren();
        AusgaengeStornieren();
        ErfolgMelden();
      }

      void ErfolgMelden()
      {
        // {0,3} right-aligns the provision type to three characters and {2,7} the application
        // number to seven. For example, "SP" with number 4711 yields " SP-Storno   für den Vertrag
        // 4711 ohne Fehler abgerechnet".
        AktuelleAbrechnung.Melden(string.Format("{0,3}-{1} für den Vertrag {2,7} ohne Fehler abgerechnet",
          freigabe.Provisionsart, freigabe.IsStornoArt ? "Storno  " : "Freigabe", Antragsnummer));
      }

      void EingaengeStornieren()
      {
        // A posting is cancelled when its contract is this one and its release ID equals
        // freigabe.StornoID, meaning the release that the cancellation refers to.
        var Stornos = dm.Eingang.Stornos.Where(e => e.VertragsID == ID && e.FreigabeID == freigabe.StornoID);
        foreach (var eingang in Stornos) StornA.AddStorniert(eingang);
      }

      void AusgaengeStornieren()
      {
        var Stornos = dm.Ausgang.Stornos.Where(e => e.VertragsID == ID && e.FreigabeID == freigabe.StornoID);
        foreach (var ausgang in Stornos) StornA.AddStorniert(ausgang);
      }
    }

    /// <summary>
    /// Builds a text block that starts with two line breaks and contains the message, the
    /// contract's ToString output and the release. When an exception is given, its type name and
    /// message are added as well.
    /// </summary>
    internal void logFehler(Exception ex, Freigabe freigabe, string Meldung)
    {
      var text = string.Format("{3}{3}{0}{3}  Vertrag: {1}{3}  Freigabe: {2})", Meldung, this, freigabe, Environment.NewLine);
      if (ex != null)
        text = string.Format("{5}{5}{0}{5}  Fehler: {1}: {2}{5}  Vertrag: {3}{5}  Freigabe: {4})",
          Meldung, ex.GetType().Name, ex.Message, this, freigabe, Environment.NewLine);
      // Writes into AktuelleAbrechnung, so this method is only usable while Abrechnen is running.
      AktuelleAbrechnung.AddFehler(ex, text);
    }

    /// <summary>
    /// Berechnet den Wert einer Provisionsformel mit den Konstanten des Vertrags.
    /// </summary>
    public decimal Provisionsberechnung(string Formel, Freigabe freigabe)
    {
      // The whole evaluation, including the database read of the constants, runs under the static
      // lock.
      lock (lck) {
        using (DbConnection cnn = ConnectionManager.GetConnection()) {
          var Konstanten = Helper.ErmittleKonstanten(cnn, ID, freigabe);
          // The two-character comparison operators are replaced by single characters before
          // parsing.
          var parser = new Formelparser(Formel.Replace("<=", "≤").Replace(">=", "≥"));
          // Names and values are added as two parallel lists, so each constant's name and value
          // must keep the same position.
          if (Konstanten != null) {
            parser.KonstantenNamen.AddRange(Konstanten.Keys);
            parser.KonstantenWerte.AddRange(Konstanten.Values);
          }
          Knoten baum = parser.BaueBaum();
          // The parser works in double. Convert.ToDecimal throws OverflowException for a result
          // outside the decimal range, and also for NaN or infinity.
          double erg = parser.Berechne(baum, 0);
          return Convert.ToDecimal(erg);
        }
      }
    }

    /// <summary>
    /// Sucht anhand der Suchregeln die passenden Provisionsprozente für einen Mitarbeiter.
    /// </summary>
    public Prozentesuchergebnis ProzenteSuche(decimal Mitarb, decimal Prod, decimal Mandant, string ProvArt, DateTime VDatum, decimal Stufe, bool Pausch)
    {
      // Candidate percentage rows come from the DataManager for the given Mandant parameter, which
      // hides the field of the same name here.
      var Liste = dm.Prozente[Mandant];
      var Suchregeln = NeueSuchregeln(Mitarb, Prod, Stufe);
      Prozente Treffer = null;
      // Rules are tried from most to least specific, and the first rule that matches any row ends
      // the search. For example, with no row for staff member 7 and product 12 but one for staff
      // member 7 and this contract's Sparte, the second rule wins.
      foreach (var suchregel in Suchregeln) {
        Treffer = Liste.FirstOrDefault(p => Passt(p) && suchregel.Trefferfunktion(p));
        if (Treffer != null) break;
      }
      // Null means no rule matched. The caller has to handle a missing percentage.
      if (Treffer == null) return null;
      // For BP and SP the BPProzent column is returned, and for every other provision type the
      // Prozent column.
      return new Prozentesuchergebnis {
        Pauschal = Treffer.Pauschal,
        Pauschformel = Treffer.Formel,
        Stornofaktor = Treffer.Stornoreserve,
        Prozent = IstBpOderSp(ProvArt) ? Treffer.BPProzent : Treffer.Prozent
      };

      // Applied before every rule: the row's period must contain VDatum, its Pauschal flag must
      // equal the requested one, and its ProvArt must match case-insensitively or be blank. A
      // blank ProvArt matches every type.
      bool Passt(Prozente pr)
      {
        return pr.Zeitraum.Contains(VDatum) && pr.Pauschal == Pausch &&
               (StringEx.Equali(pr.ProvArt, ProvArt, StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrWhiteSpace(pr.ProvArt));
      }
    }

    /// <summary>
    /// In these rows -1 in Mitarbeiter or Produkt means "any". The staff rules need the given staff
    /// member, the Stufe rules need Mitarbeiter -1 and the given Stufe, and the last two need
    /// neither. Blank Sparte or Spartengruppe marks the broader levels.
    /// </summary>
    private List<Suchregel> NeueSuchregeln(decimal Mitarb, decimal Prod, decimal Stufe)
    {
      return new List<Suchregel> {
        new Suchregel("Mitarbeiter + Produkt", p => p.Mitarbeiter == Mitarb && p.Produkt == Prod),
        new Suchregel("Mitarbeiter + Sparte", p => p.Mitarbeiter == Mitarb && p.Produkt == -1 &&
          StringEx.Equali(p.Sparte, Sparte, StringComparison.InvariantCultureIgnoreCase)),
        new Suchregel("Mitarbeiter + Spartengruppe", p => p.Mitarbeiter == Mitarb && p.Produkt == -1 &&
          string.IsNullOrWhiteSpace(p.Sparte) &&
          StringEx.Equali(p.Spartengruppe, Spartengruppe, StringComparison.InvariantCultureIgnoreCase)),
        new Suchregel("Mitarbeiter allgemein", p => p.Mitarbeiter == Mitarb && p.Produkt == -1 &&
          string.IsNullOrWhiteSpace(p.Sparte) && string.IsNullOrWhiteSpace(p.Spartengruppe)),
        new Suchregel("Stufe + Produkt", p => p.Mitarbeiter == -1 && p.Stufe == Stufe && p.Produkt == Prod),
        new Suchregel("Stufe + Sparte", p => p.Mitarbeiter == -1 && p.Stufe == Stufe && p.Produkt == -1 &&
          StringEx.Equali(p.Sparte, Sparte, StringComparison.InvariantCultureIgnoreCase)),
        new Suchregel("Stufe + Spartengruppe", p => p.Mitarbeiter == -1 && p.Stufe == Stufe && p.Produkt == -1 &&
          string.IsNullOrWhiteSpace(p.Sparte) &&
          StringEx.Equali(p.Spartengruppe, Spartengruppe, StringComparison.InvariantCultureIgnoreCase)),
        new Suchregel("Stufe allgemein", p => p.Mitarbeiter == -1 && p.Stufe == Stufe && p.Produkt == -1 &&
          string.IsNullOrWhiteSpace(p.Sparte) && string.IsNullOrWhiteSpace(p.Spartengruppe)),
        new Suchregel("Sparte allgemein", p => p.Mitarbeiter == -1 && p.Produkt == -1 &&
          StringEx.Equali(p.Sparte, Sparte, StringComparison.InvariantCultureIgnoreCase)),
        new Suchregel("Spartengruppe allgemein", p => p.Mitarbeiter == -1 && p.Produkt == -1 &&
          string.IsNullOrWhiteSpace(p.Sparte) &&
          StringEx.Equali(p.Spartengruppe, Spartengruppe, StringComparison.InvariantCultureIgnoreCase))
      };
    }

    /// <summary>
    /// Case-insensitive test for the two provision types that use BPProzent.
    /// </summary>
    private static bool IstBpOderSp(string provArt)
    {
      return StringEx.Equali(provArt, "BP", StringComparison.InvariantCultureIgnoreCase) ||
             StringEx.Equali(provArt, "SP", StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Pairs a display name with the predicate that ProzenteSuche applies to each percentage row.
    /// Only the predicate takes part in matching.
    /// </summary>
    private sealed class Suchregel
    {
      public Suchregel(string Name, Func<Prozente, bool> fnc)
      {
        this.Name = Name;
        Trefferfunktion = fnc;
      }

      public string Name { get; private set; }
      public Func<Prozente, bool> Trefferfunktion { get; private set; }
    }

    #endregion "Abrechnen"

    #region "Allgemein"

    /// <summary>
    /// True only when the current status group, as read when the contract was loaded, is exactly
    /// "Antrag".
    /// </summary>
    public bool IstAntrag()
    {
      return IstAusStatusgruppe("Antrag");
    }

    /// <summary>
    /// Exact, case-sensitive comparison with the Statusgruppe read at load time; a contract without
    /// a current status has an empty string here.
    /// </summary>
    internal bool IstAusStatusgruppe(string Gruppe)
    {
      return Statusgruppe == Gruppe;
    }

    /// <summary>
    /// The Mandant, staff and product lookups run before the try block, so their exceptions reach
    /// the caller. Only the Gesellschaft lookup and the formatting are guarded.
    /// </summary>
    public override string ToString()
    {
      const string VertragsFormat = "ID: {0},  Beginn: {1:dd.MM.yyyy},  Ende: {2:dd.MM.yyyy},  Mandant: {3},  AV1: {4},  AV2: {5},  Antragsdatum: {6:dd.MM.yyyy},  Beitrag: {7:#,##0.00},  Zahlweise: {8},  Produkt: {9},  Einheiten: {10},  Gesellschaft: {11},  Antragsnummer: {12}";
      var man = dm.Mandanten[Mandant];
      var av1 = dm.Mitarbeiter[AV1];
      Mitarbeiter av2 = null;
      // AV2 is -1 when the contract has no second staff member (see the SQL default), so no lookup
      // is made for it.
      if (AV2 > 0) av2 = dm.Mitarbeiter[AV2];
      var prod = dm.Produkte[Produkt];
      // The inner catch covers formatting failures and falls back to the raw IDs. The outer
      // NullReferenceException handler then only sees failures of the Gesellschaften lookup and
      // returns a fixed text.
      try {
        var ges = dm.Gesellschaften[Gesellschaft];
        string erg;
        try {
          erg = string.Format(VertragsFormat, ID, Beginn, Ende,
            man == null ? "(leer)" : man.Nummer,
            av1 == null ? "(leer)" : av1.Nummer,
            av2 == null ? "(leer)" : av2.Nummer,
            Antragsdatum, Beitrag, Zahlweise,
            prod == null ? "(leer)" : prod.Nummer,
            Einheiten,
            ges == null ? "(leer)" : ges.Nummer,
            Antragsnummer);
        }
        catch (Exception) {
          // Fallback text with IDs in place of numbers, so that a log line is still produced.
          erg = string.Format(VertragsFormat, ID, Beginn, Ende, Mandant, AV1, AV2, Antragsdatum, Beitrag, Zahlweise,
            Produkt, Einheiten, Gesellschaft, Antragsnummer);
        }
        return erg;
      }
      catch (NullReferenceException) {
        // Breaks into an attached debugger only on one named machine; on every other machine only
        // the text is returned.
        if (Environment.MachineName == "DEVPC01") Debugger.Break();
        return "(aufgrund eines Fehlers im Logging kann die Vertragsinformation nicht gezeigt werden)";
      }
      catch (Exception) {
        if (Environment.MachineName == "DEVPC01") Debugger.Break();
        throw;
      }
    }

    #endregion "Allgemein"

    #region "Eigenschaften"

    /// <summary>
    /// Public fields filled once by FillFromRow. The derived values (HoldingMandant, Hauptkonto)
    /// may be changed afterwards by Correct.
    /// </summary>
    public decimal ID;
    public DateTime Beginn;
    public DateTime Ende;
    public decimal Mandant;
    public decimal AV1;
    /// <summary>
    /// -1 when the contract has no second staff member.
    /// </summary>
    public decimal AV2;
    public decimal Betreuer;
    public DateTime Antragsdatum;
    public decimal Beitrag;
    /// <summary>
    /// The first character of the stored payment mode, 'J' when it is NULL in the database. The
    /// Einmalbeitrag check compares it with "E".
    /// </summary>
    public char Zahlweise;
    public decimal Produkt;
    public decimal Einheiten;
    public decimal Gesellschaft;
    public string Antragsnummer;
    public string Sparte;
    public string Spartengruppe;
    public decimal Hauptkonto;
    /// <summary>
    /// Falls back to the Mandant's own ID when no holding is set. For the Vermögensbilanz group,
    /// Correct may replace it.
    /// </summary>
    public decimal HoldingMandant;
    public string Agenturnummer;
    /// <summary>
    /// Vertragsstatus and Statusgruppe hold the status that was valid at GETDATE() on the database
    /// server when the row was loaded. They are not refreshed later.
    /// </summary>
    public string Vertragsstatus;
    public decimal Kunde;
    public string Statusgruppe;
    public decimal Vermittlerprozente;
    public decimal Wertungssumme;
    public string Bilanzengruppe;

    #endregion

    /// <summary>
    /// Read from the application settings each time a Vertrag is constructed.
    /// </summary>
    internal string Verwaltungskonten;

    #region "Protected Funktionen"

    /// <summary>
    /// Initialisiert die modulweiten Variablen auf ihre Startwerte.
    /// </summary>
    private void InitializeVertrag(DataRow r)
    {
      // ID is set first and Correct runs last, because Correct uses Bilanzengruppe, HoldingMandant
      // and dm, which FillFromRow and the constructor supply.
      ID = r.Field<decimal>("ID");
      FillFromRow(r);
      Correct();
    }

    /// <summary>
    /// Weist den Eigenschaften Werte aus einer DataRow zu.
    /// </summary>
    /// <param name="r">Eine DataRow vom Typ Vertrag.</param>
    private void FillFromRow(DataRow r)
    {
      // The direct casts depend on the IsNull defaults in GetVertragsSql. A NULL in a column
      // without such a default throws InvalidCastException here.
      Beginn = (DateTime) r["Beginndatum"];
      Ende = (DateTime) r["Endedatum"];
      Mandant = (decimal) r["Mandanten"];
      AV1 = (decimal) r["Mitarbeiter"];
      AV2 = (decimal) r["Mitarbeiter2"];
      Betreuer = (decimal) r["Betreuer"];
      Antragsdatum = (DateTime) r["Antragsdatum"];
      Beitrag = (decimal) r["Beitrag"];
      // An empty Zahlweise leaves the field at '\0'.
      string Temp = r["Zahlweise"].ToString();
      if (Temp.Length > 0) Zahlweise = Temp[0];
      Produkt = (decimal) r["Produkte"];
      Einheiten = (decimal) r["Einheiten"];
      Gesellschaft = (decimal) r["Gesellschaften"];
      Antragsnummer = (string) r["Antragsnummer"];
      Sparte = (string) r["Sparte"];
      Spartengruppe = (string) r["Gruppe"];
      Hauptkonto = (decimal) r["Hauptkonto"];
      HoldingMandant = (decimal) r["HoldingMandant"];
      Vermittlerprozente = (decimal) r["Vermittlerprozente"];
      Wertungssumme = (decimal) r["Wertungssumme"];
      Bilanzengruppe = (string) r["Bilanzengruppe"];
      GemeinsamVermittelt = Convert.ToBoolean(r["GemeinsamVermittelt"]);
      Agenturnummer = r["Agenturnummer"].ToString();
      Vertragsstatus = r["Vertragsstatus"].ToString();
      Kunde = (decimal) r["Kunde"];
      Statusgruppe = r["Statusgruppe"].ToString();
      // A contract without earlier Provision rows gives DBNull, and JuengsteProvision then stays
      // DateTime.MaxValue.
      object aprov = r["AltProvision"];
      if (!(aprov == null || DBNull.Value.Equals(aprov))) JuengsteProvision = (DateTime) aprov;
      // Read through Get with a default of false, so a missing or NULL column value yields false.
      DV1trotzAV2 = r.Get("DV1trotzAV2", false);
    }

    /// <summary>
    /// Ordnet Verträge der Vermögensbilanz dem zuständigen Holdingmandanten und dessen Hauptkonto zu.
    /// </summary>
    private void Correct()
    {
      // Applies only to Vermögensbilanz contracts. Some holding Mandant IDs are replaced by others
      // first, so the Hauptkonto looked up next belongs to the replacing Mandant.
      if (Bilanzengruppe == "Vermögensbilanz") {
        if (HoldingMandant == 642 || HoldingMandant == 2) HoldingMandant = 637;
        if (HoldingMandant == 3) HoldingMandant = 1;
        // Preloaded Mandant settings are used when the DataManager has them; otherwise one query
        // per contract reads the Hauptkonto, giving -1 when it is NULL.
        if (dm.ManEinstellungen != null) {
          Hauptkonto = dm.ManEinstellungen.HauptkontoFor(HoldingMandant);
        } else {
          var sql = "SELECT IsNull(Hauptkonto, -1) FROM Mandanten WHERE ID = @Mandant";
          using (DbConnection cnn = ConnectionManager.GetConnection()) {
            Hauptkonto = (decimal) cnn.Execute(sql, "@Mandant", HoldingMandant);
          }
        }
      }
    }

    #endregion "Protected Funktionen"

    #region "Owned"

    /// <summary>
    /// Only reachable through the row constructor, so every Vertrag comes from a database row.
    /// </summary>
    private Vertrag()
    {
      Verwaltungskonten = System.Configuration.ConfigurationManager.AppSettings["Verwaltungskonten"];
    }

    /// <summary>
    /// True only when a settled provision exists whose date is before the comparison day. .Date
    /// drops the time, so a provision from the same day does not count, and the MaxValue default
    /// makes the result false for contracts without provisions.
    /// </summary>
    internal bool HatAltProvision(DateTime Vergleichsdatum)
    {
      return JuengsteProvision < Vergleichsdatum.Date;
    }

    #region NeueStatus

    /// <summary>
    /// One row of a batch status change. The static StatusSetzen writes these properties as columns
    /// into the temp table, so their names must match the columns the SQL reads.
    /// </summary>
    public class NeuerStatus
    {
      public decimal VertragsID { get; set; }
      public string Status { get; set; }
      public DateTime? AbDatum { get; set; }
      public string Bemerkung { get; set; }
      public string Username { get; set; }
    }

    /// <summary>
    /// Runs the stored procedure NeuerStatus for this contract, either on its own short-lived
    /// connection or inside the caller's connection and transaction.
    /// </summary>
    internal void StatusSetzen(string NeuerStatus, DateTime? AbDatum = null, string Bemerkung = null, DbConnection Connection = null, DbTransaction Transaction = null, string Username = "Abrechnung")
    {
      // A transaction is bound to its connection, so a transaction without a connection is
      // rejected before any database work.
      if (Connection == null && Transaction != null)
        throw new InvalidOperationException("Wenn eine Transaktion angegeben ist, muss auch eine Verbindung angegeben sein");
      // A missing start date means the status is valid from now on.
      if (AbDatum == null) AbDatum = DateTime.Now;
      // Without a connection from the caller, a new one is opened and disposed. In that case the
      // call cannot be part of the caller's transaction.
      if (Connection == null) {
        using (Connection = ConnectionManager.GetConnection()) {
          using (var cmd = Connection.CreateCommandEx("NeuerStatus", "@VID", ID, "@NeuerStatus", NeuerStatus, "@GueltigAb", AbDatum, "@Username", Username, "@Bemerkung", Bemerkung)) {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
          }
        }
      } else {
        using (var cmd = Connection.CreateCommandEx("NeuerStatus", Transaction, "@VID", ID, "@NeuerStatus", NeuerStatus, "@GueltigAb", AbDatum, "@Username", Username, "@Bemerkung", Bemerkung)) {
          cmd.CommandType = CommandType.StoredProcedure;
          cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// The # prefix makes it a session-local temp table, so creating, filling, processing and
    /// dropping it must all happen on the same connection.
    /// </summary>
    internal const string StatusTableName = "#tmpNeueStatus";

    /// <summary>
    /// Batch counterpart of StatusSetzen. All status changes are written into a temp table, and one
    /// SQL batch runs NeuerStatus for each row in turn within the given transaction.
    /// </summary>
    internal static void StatusSetzen(DbConnection Connection, DbTransaction Transaction, IEnumerable<NeuerStatus> NeueStatus)
    {
      Debug.WriteLine("StatausSetzen Start");
      // Daten in Temp-Table einschreiben...
      using (var dt = new DataTable(StatusTableName)) {
        // Builds the table's columns and rows from the NeuerStatus properties before it is sent to
        // the server.
        dt.CreateFromList(NeueStatus.ToList());
        Connection.Inject(Transaction, dt, StatusTableName);
      }

      // ...und verarbeiten
      var sql = @"DECLARE @VertragsID As decimal(18,0)
DECLARE @AbDatum    As DateTime
DECLARE @Status     As varchar(100)
DECLARE @Bemerkung  As varchar(max)
DECLARE @Username   As varchar(100)
WHILE EXISTS(SELECT 1 FROM " + StatusTableName + @")
BEGIN
   SELECT TOP 1 @VertragsID = VertragsID, @AbDatum = AbDatum, @Status = Status, @Bemerkung = Bemerkung, @Username = Username FROM " + StatusTableName + @"

	EXEC NeuerStatus @VertragsID, @Status, @AbDatum, @Username, @Bemerkung

   DELETE FROM " +
                StatusTableName +
                @" WHERE VertragsID=@VertragsID AND (AbDatum=@AbDatum OR (AbDatum IS NULL AND @AbDatum IS NULL)) AND Status=@Status AND (Bemerkung=@Bemerkung OR (Bemerkung IS NULL AND @Bemerkung IS NULL)) AND (Username=@Username OR (Username IS NULL AND @Username IS NULL))
END; DROP TABLE " + StatusTableName + @";";
      // The loop takes any one row, runs NeuerStatus, then deletes every row equal to it in all
      // five columns, with NULL counted as equal to NULL. Identical duplicates therefore lead to
      // one procedure call. The table is dropped at the end so that the name can be used again on
      // the same connection.
      Connection.ExecuteNonQuery(sql, Transaction);
      Debug.WriteLine("StatusSetzen Ende");
    }

    #endregion

    /// <summary>
    /// GetSpDv and GetDv both query the DataManager's direct contracts with the contract's
    /// Gesellschaft, Agenturnummer and the current time; they differ only in the boolean passed as
    /// the third key.
    /// </summary>
    internal Direktvertrag GetSpDv(decimal MitarbeiterID)
    {
      return dm.Direktvertraege[MitarbeiterID, Gesellschaft, true, DateTime.Now, Agenturnummer, null];
    }

    internal Direktvertrag GetDv(decimal MitarbeiterID)
    {
      return dm.Direktvertraege[MitarbeiterID, Gesellschaft, false, DateTime.Now, Agenturnummer, null];
    }

    #endregion "Owned"

    #region "Sollstellen"

    /// <summary>
    /// Holt die Beteiligungen für den Vertrag und ermittelt die Provisionssätze.
    /// </summary>
    /// <param name="Vergleichsdatum">
    /// Das Vergleichsdatum, das beim Suchen nach der Freigabe und der Vertragsprozente verwendet wird.
    /// Alle Provisionsformeln und Vertragsprozente, welche nach diesem Datum beginnen oder vor diesem Datum
    /// geendet haben, werden ignoriert.
    /// </param>
    /// <param name="Provisionsart">Legt fest, welche Provisionsart für die Freigabe verwendet wird.</param>
    public VertragsAbrechnung StelleSoll(DateTime Vergleichsdatum, string Provisionsart = "EAP")
    {
      // Builds a release from the contract's own data, computes target amounts with the formula
      // valid on Vergleichsdatum and settles it through Abrechnen as the user "Abrechnung".
      var Freigabe = new Freigabe();
      try {
        Freigabe.Faelligkeit = Antragsdatum;
        Freigabe.Provisionsart = Provisionsart;
        Freigabe.Abrechnungsmandant = Mandant;
        Freigabe.Einheiten = Einheiten;
        Freigabe.Vergleichsdatum = Vergleichsdatum;
        // Loaded directly through Provisionsformel.Laden, not from the DataManager cache that
        // Abrechnen uses later.
        Provisionsformel frml = Provisionsformel.Laden(Produkt, Mandant, Freigabe.Provisionsart,
          Vergleichsdatum);
        decimal SollEingang = Provisionsberechnung(frml.Eingang, Freigabe);
        decimal Sollausgang = Provisionsberechnung(frml.Ausgang, Freigabe);
        Freigabe.SollBetrag = SollEingang;
        Freigabe.IstBetrag = Sollausgang;
        decimal AuszahlungsBetrag = MR2(Sollausgang);
        // The constant is 5 with scale 3, that is 0.005. After MR2 the amount has two decimals, so
        // this returns null exactly when the payout rounds to 0.00 or below.
        if (AuszahlungsBetrag < new decimal(5, 0, 0, false, 3)) return null;
        // Team 1 gets the share not assigned to the Vermittler. For example, a payout of 100.00
        // with Vermittlerprozente 33.333 gives MR2(100.00 × 66.667 / 100) = 66.67.
        Freigabe.Team1Betrag = MR2((AuszahlungsBetrag * ((new decimal(100)) - Vermittlerprozente)) / new decimal(100));
        // Team 2 is the remainder, not a separately rounded share, so Team1Betrag + Team2Betrag
        // always equals the payout: 100.00 − 66.67 = 33.33.
        Freigabe.Team2Betrag = MR2(AuszahlungsBetrag - Freigabe.Team1Betrag);
        // The override is the rounded difference between the unrounded incoming amount and the
        // rounded payout. For example, 150.004 − 100.00 = 50.004 becomes 50.00.
        Freigabe.Override = MR2(SollEingang - AuszahlungsBetrag);
        // Abrechnen catches its own exceptions, so the handlers below deal with failures in
        // loading the formula and computing the amounts.
        return Abrechnen(Freigabe, null);
      }
      catch (AbrechnungsException ex) {
        // An AbrechnungsException becomes a FehlerAbrechnung without a Vertrag. Any other
        // exception is wrapped with the application number and thrown again.
        return new FehlerAbrechnung(null, Freigabe, ex, ex.Message);
      }
      catch (Exception ex) {
        throw new AbrechnungsException("Fehler beim Sollstellen", Antragsnummer, ex);
      }
    }

    /// <summary>
    /// Löscht alle noch nicht abgerechneten Sollstellungen des Vertrags.
    /// </summary>
    public void SollstellungenLoeschen()
    {
      // Deletes open postings in Provision and GEProvision in one transaction, so either both
      // tables lose their open rows or neither does.
      using (DbConnection cnn = ConnectionManager.GetConnection())
      using (var trans = cnn.BeginTransaction()) {
        try {
          SollstellungenLoeschen(ID, cnn, trans);
          trans.Commit();
        }
        catch {
          trans.Rollback();
        }
      }
    }

    /// <summary>
    /// Removes postings whose Abrechdatum is NULL, the Sollstellungen written by EinnahmeSpeichern
    /// and AusgabeSpeichern. Settled rows are not touched. When a transaction is passed, it must
    /// belong to this connection.
    /// </summary>
    public static void SollstellungenLoeschen(decimal VID, DbConnection Connection, DbTransaction trans = null)
    {
      var sql = "DELETE FROM Provision WHERE Vertrag=@VID AND Abrechdatum IS NULL";
      Connection.ExecuteNonQuery(sql, trans, "@VID", VID);

      sql = "DELETE FROM GEProvision WHERE Vertrag=@VID AND Abrechdatum IS NULL";
      Connection.ExecuteNonQuery(sql, trans, "@VID", VID);
    }

    /// <summary>
    /// Batch version for many contracts, with the IDs joined into one IN list for both tables.
    /// </summary>
    public static async Task SollstellungenLoeschen(DbConnection Connection, DbTransaction Transaction, ConcurrentBag<decimal> VertragsIDs)
    {
      // The IDs are written into the SQL text as numbers separated by commas.
      var s = VertragsIDs.Concatenate(",");

      var strSQL = "DELETE FROM Provision WHERE Vertrag IN ({0}) AND Abrechdatum IS NULL";
      // Each statement runs on a thread-pool thread, but the two are awaited one after the other,
      // so the shared connection never runs two commands at once.
      await Task.Run(() => Connection.ExecuteNonQuery(string.Format(strSQL, s), Transaction));

      strSQL = "DELETE FROM GEProvision WHERE Vertrag IN ({0}) AND Abrechdatum IS NULL";
      await Task.Run(() => Connection.ExecuteNonQuery(string.Format(strSQL, s), Transaction));
    }

    public static async Task SollstellungenLoeschen(DbConnection Connection, ConcurrentBag<decimal> VertragsIDs)
    {
      await SollstellungenLoeschen(Connection, null, VertragsIDs);
    }

    /// <summary>
    /// Löscht alle offenen Sollstellungen, die zu den Verträgen des Mandanten mit der ID gehören.
    /// </summary>
    public static void AlleSollstellungenLoeschen(decimal MandantenID)
    {
      // Deletes all open Sollstellungen of every contract belonging to the Mandant, first in
      // Provision and then in GEProvision. It uses no transaction, so a failure after the first
      // statement leaves that first deletion in place.
      using (DbConnection cnn = ConnectionManager.GetConnection()) {
        var sql = "DELETE FROM Provision WHERE Vertrag IN (SELECT ID FROM Vertraege WHERE Vertraege.Mandanten = @ManID) AND AbrechDatum IS NULL";
        cnn.Execute(sql, "@ManID", MandantenID);

        sql = "DELETE FROM GEProvision WHERE Vertrag IN (SELECT ID FROM Vertraege WHERE Vertraege.Mandanten = @ManID) AND AbrechDatum IS NULL";
        cnn.Execute(sql, "@ManID", MandantenID);
      }
    }

    /// <summary>
    /// Opens its own connection and keeps it open until both deletes have finished, since it is
    /// disposed only after the await completes.
    /// </summary>
    public static async Task SollstellungenLoeschen(ConcurrentBag<decimal> VertragsIDs)
    {
      using (DbConnection Connection = ConnectionManager.GetConnection())
      {
        await SollstellungenLoeschen(Connection, null, VertragsIDs);
      }
    }

    /// <summary>
    /// An empty ID list returns an empty list without creating a DataManager. Otherwise a
    /// DataManager is built for exactly these IDs and given the settlement date that Abrechnen will
    /// use later.
    /// </summary>
    public static List<Vertrag> LadeVertraege(DateTime? Abrechnungsdatum, params decimal[] VertragsIDs)
    {
      if (VertragsIDs.Length == 0) return new List<Vertrag>();
      // Holding lck3 while taking lck2 inside LadeVertraege(dm) is the only nesting of these
      // locks, so they are always acquired in the same order.
      lock (lck3) {
        var dm = new DataManager(VertragsIDs);
        dm.Abrechnungsdatum = Abrechnungsdatum;
        return LadeVertraege(dm);
      }
    }

    /// <summary>
    /// Loads the contracts whose IDs the DataManager holds in its table. A DataManager without a
    /// table name yields an empty list.
    /// </summary>
    public static List<Vertrag> LadeVertraege(DataManager dm)
    {
      if (dm == null) throw new ArgumentNullException(nameof(dm));
      if (dm.VIDsTableName == null) return new List<Vertrag>();
      lock (lck2) {
        using (DbConnection Connection = ConnectionManager.GetConnection()) {
          return LadeVertraege(dm, Connection);
        }
      }
    }

    /// <summary>
    /// Uses the caller's connection, which must be able to see the DataManager's ID table.
    /// </summary>
    internal static List<Vertrag> LadeVertraege(DataManager dm, DbConnection Connection)
    {
      var erg = new ConcurrentBag<Vertrag>();
      var sql = GetVertragsSql(dm.VIDsTableName, dm.Discriminator);
      using (var dt = Connection.Fill(sql))
      {
        // Rows are turned into objects in parallel, and each constructor may query the database in
        // Correct on its own connection. The bag does not keep row order, so the returned list
        // comes in no fixed order.
        Parallel.ForEach(dt.AsEnumerable(), r => erg.Add(new Vertrag(r, dm)));

        Debug.Assert(!erg.Any(v => v == null));

        return erg.ToList();
      }
    }

    /// <summary>
    /// Result of ProzenteSuche. Prozent already holds the column chosen for the provision type, and
    /// Stornofaktor comes from the row's Stornoreserve.
    /// </summary>
    public class Prozentesuchergebnis
    {
      public decimal Prozent, Stornofaktor;
      public bool Pauschal { get; set; }
      public string Pauschformel { get; set; }
    }

    /// <summary>
    /// Loads without a settlement date, so a later Abrechnen dates the release with DateTime.Now.
    /// </summary>
    public static List<Vertrag> LadeVertraege(params decimal[] VertragsIDs)
    {
      return LadeVertraege(null, VertragsIDs);
    }

    /// <summary>
    /// Calls the parameterless constructor first for Verwaltungskonten, and sets dm before
    /// InitializeVertrag because Correct reads it.
    /// </summary>
    private Vertrag(DataRow r, DataManager dm) : this()
    {
      this.dm = dm;
      InitializeVertrag(r);
    }

    #endregion "Sollstellen"

    #region Vertragsprüfung

    /// <summary>
    /// True when at least one unsettled Provisionseingang of the given type exists for the
    /// contract.
    /// </summary>
    internal static bool FreigabeExistiert(decimal VertragsID, string Art)
    {
      var sql = "SELECT COUNT(*) FROM Provisionseingang WHERE Vertraege=@VID AND Abrechdatum IS NULL AND Art=@Art";
      using (DbConnection cnn = ConnectionManager.GetConnection()) {
        return (int) cnn.Execute(sql, "@VID", VertragsID, "@Art", Art) > 0;
      }
    }

    /// <summary>
    /// Loads the whole VertragsIndex on a connection that is closed once loading ends. Pruefe then
    /// queries the index in memory by contract and provision type.
    /// </summary>
    internal static VertragsIndex GetFreigaben()
    {
      var idx = new VertragsIndex();
      using (DbConnection cnn = ConnectionManager.GetConnection()) {
        idx.Load(cnn);
      }
      return idx;
    }

    /// <summary>
    /// Runs the complete check for this one contract and returns its result. Because only this ID
    /// is checked, the technical errors copied below all come from this run.
    /// </summary>
    public ProvInfos CheckProv(string Provisionsart)
    {
      var alle = CheckProvAll(Provisionsart, ID);
      if (alle.VertragsProbleme.TryGetValue(ID, out var info)) return info;
      // A contract the check left out (see TechnischeFehler) is not provisionsfähig.
      info = new ProvInfos {Provisionsart = Provisionsart, VertragsID = ID};
      info.Meldungen.AddRange(alle.TechnischeFehler);
      return info;
    }

    /// <summary>
    /// The constructor prefetches data for the active checks and Check loads the contracts and
    /// evaluates them, so the returned object already holds all results.
    /// </summary>
    public static ProvInfosAll CheckProvAll(string Provisionsart, params decimal[] VertragsIDs)
    {
      var alle = new ProvInfosAll(Provisionsart, VertragsIDs);
      alle.Check();
      return alle;
    }

    /// <summary>
    /// Like the overload above, but the listed checks are skipped even when the Provisionsart would
    /// activate them.
    /// </summary>
    public static ProvInfosAll CheckProvAll(string Provisionsart, CheckType[] Ignore, params decimal[] VertragsIDs)
    {
      var alle = new ProvInfosAll(Provisionsart, Ignore, VertragsIDs);
      alle.Check();
      return alle;
    }

    /// <summary>
    /// Checks a set of contracts for one provision type. Results go to VertragsProbleme, keyed by
    /// contract ID, and to TechnischeFehler for contracts that could not be checked. An instance is
    /// built for one run, since Pruefe adds to VertragsProbleme and fails on an ID already present.
    /// </summary>
    public class ProvInfosAll
    {
      public readonly string Provisionsart;
      /// <summary>
      /// Starts as the distinct requested IDs, and PruefbareVertraege removes IDs that could not be
      /// loaded.
      /// </summary>
      private decimal[] VertragsIDs;

      #region Pruefungscontainer

      /// <summary>
      /// A check is active only when the Provisionsart is listed for it in Pruefungen (in any case,
      /// as the SQL compares it) and it is not ignored. A CheckType without an entry in Pruefungen
      /// throws KeyNotFoundException.
      /// </summary>
      private bool this[CheckType check]=>
        Pruefungen[check].Contains(Provisionsart, StringComparer.OrdinalIgnoreCase) && !Ignore.Contains(check);

      /// <summary>
      /// With "SP" every check is active. For "EAP" and "LFP" only FreigabeExistiert runs, so those
      /// contracts fail only when an open release of that type already exists. Any other type
      /// activates none of the checks.
      /// </summary>
      private readonly Dictionary<CheckType, string[]> Pruefungen = new Dictionary<CheckType, string[]>()
      {
        { CheckType.SPAb , new[]{"SP" }},
        { CheckType.Regionalbestand , new[]{"SP" }},
        { CheckType.Vorlauf ,new[]{"SP" }},
        { CheckType.Statusgruppe , new[]{"SP" }},
        { CheckType.Status ,new[]{"SP" }},
        { CheckType.Conti , new[]{"SP" }},
        { CheckType.Spartengruppe ,new[]{ "SP" }},
        { CheckType.BetreuerMandant , new[]{ "SP" }},
        { CheckType.GP ,new[]{ "SP" }},
        { CheckType.GPDok , new[]{ "SP" }},
        { CheckType.GPSig ,new[]{ "SP" }},
        { CheckType.Nacharbeiten ,new[]{ "SP" }},
        { CheckType.Direktvertrag ,new[]{ "SP" }},
        { CheckType.FreigabeExistiert ,new[]{ "SP", "EAP", "LFP" }},
        { CheckType.UnterlagenPrivat ,new[]{ "SP" }},
        { CheckType.UnterlagenBavHaushalt ,new[]{ "SP" }},
        { CheckType.UnterlagenUnternehmen , new[]{ "SP" }},
        { CheckType.UnterlagenUnternehmen2 ,new[]{ "SP" }},
        { CheckType.Beitragsfrei,new[]{"SP"}},
        { CheckType.Einmalbeitrag, new[]{"SP"}},
      };

      /// <summary>
      /// Empty by default, so only Pruefungen decides whether a check runs.
      /// </summary>
      private readonly CheckType[] Ignore = new CheckType[0];


      #endregion Pruefungscontainer

      /// <summary>
      /// Problems that stop a contract from being checked at all, such as a contract that is not
      /// found or missing prefetched data. These contracts get no entry in VertragsProbleme.
      /// </summary>
      public List<ProvFehler> TechnischeFehler { get; set; } = new List<ProvFehler>();

      /// <summary>
      /// One entry per checked contract. A contract with an empty Meldungen list is eligible.
      /// </summary>
      public Dictionary<decimal, ProvInfos> VertragsProbleme { get; set; } =
        new Dictionary<decimal, ProvInfos>();

      #region Daten (Vorladeaktionen für alle Verträge)

      /// <summary>
      /// Tätigkeit des Kundenbetreuers je Vertrag.
      /// </summary>
      private Dictionary<decimal, string> Taetigkeiten = new Dictionary<decimal, string>();

      /// <summary>
      /// BetreuerMandanten stays null unless the BetreuerMandant check is active, and it is only
      /// read when that check is active.
      /// </summary>
      private Dictionary<decimal, List<decimal>> BetreuerMandanten;
      /// <summary>
      /// SPAbDaten and VorlaufEnde are filled only for their active checks. PruefbareVertraege
      /// removes contracts without an entry, so PruefeVertrag can index them directly.
      /// </summary>
      private Dictionary<decimal, DateTime> SPAbDaten = new Dictionary<decimal, DateTime>();
      private Dictionary<decimal, DateTime> VorlaufEnde = new Dictionary<decimal, DateTime>();
      /// <summary>
      /// Customer records keyed by customer ID, set in LadePruefdaten and again in Pruefe from the
      /// Pruefdaten.
      /// </summary>
      private Dictionary<decimal, Kunde> Kunden;

      #endregion

      /// <summary>
      /// Setup runs in the constructor, so creating an instance already queries the database.
      /// </summary>
      public ProvInfosAll(string Provisionsart, params decimal[] VertragsIDs)
      {
        this.Provisionsart = Provisionsart;
        // Duplicate IDs are dropped, so each contract is checked once.
        this.VertragsIDs = VertragsIDs.Distinct().ToArray();
        Setup();
      }

      public ProvInfosAll(string Provisionsart, CheckType[] Ignore, params decimal[] VertragsIDs)
      {
        this.Provisionsart = Provisionsart;
        this.Ignore = Ignore;
        this.VertragsIDs = VertragsIDs.Distinct().ToArray();
        Setup();
      }

      /// <summary>
      /// Writes the IDs into the session temp table #VertragsIDs and, on the same connection, loads
      /// only the data that the active checks need. The temp table is gone once the connection is
      /// disposed.
      /// </summary>
      private void Setup()
      {
        //Speichert alle IDs im Scope
        using (var con = ConnectionManager.GetConnection())
        {
          // A one-column table of IDs with the same shape as the temp table it is bulk-inserted
          // into.
          var dt = new DataTable("VertragsIDs");
          dt.Columns.Add("ID", typeof(decimal));
          foreach (var VertragsID in VertragsIDs) dt.LoadDataRow(new object[] {VertragsID}, true);
          // SqlTableCreator takes a SqlConnection, so the connection must be a SQL Server
          // connection.
          var creator = new SqlTableCreator(con as SqlConnection);
          creator.DestinationTableName = "#VertragsIDs";
          creator.CreateFromDataTable(dt);
          dt.BulkInsert(con, "#VertragsIDs");

          // Stores the Taetigkeit of each contract's customer advisor, which the Regionalbestand
          // check compares with "Regionalbestand".
          if (this[CheckType.Regionalbestand])
          {
            var sql = @"SELECT v.ID, m.Taetigkeit
FROM Vertraege v
INNER JOIN Kunden k ON k.ID = v.Kunden
INNER JOIN Mitarbeiter m ON m.ID = k.Mitarbeiter
WHERE v.ID IN (SELECT ID FROM #VertragsIDs)";
            Taetigkeiten = con.ExecuteDictionary<decimal, string>(sql);
          }

          if (this[CheckType.SPAb])
          {
            // A missing SPAbDatum is replaced by a fixed early date. It then never lies in the
            // future, so the SPAb check does not fire for that contract.
            var sql = @"SELECT v.ID, IsNull(v.SPAbDatum, '19000101') As SPAbDatum FROM vertraege v WHERE v.ID IN (SELECT ID FROM #VertragsIDs)";
            SPAbDaten = con.ExecuteDictionary<decimal, DateTime>(sql);
          }

          if (this[CheckType.Vorlauf])
          {
            // The condition "vorlaufzeit / 12 + YEAR(Beginndatum) < 3000" keeps DATEADD away from
            // very large lead times (in months) that would push the date past the SQL Server date range.
            var sql = @"SELECT DISTINCT v.ID, DATEADD(month, f.vorlaufzeit, v.Beginndatum) As Vorlaufende
FROM Vertraege v
INNER JOIN Provisionsformel f ON f.Produkte = v.Produkte
WHERE NOT f.vorlaufzeit IS NULL AND f.vorlaufzeit / 12 + YEAR(v.Beginndatum) < 3000 AND GETDATE() BETWEEN f.beginn AND f.Ende AND v.Mandanten=f.Mandanten AND f.Provisionsart=@ProvArt AND v.ID IN (SELECT ID FROM #VertragsIDs)";
            VorlaufEnde = con.ExecuteDictionary<decimal, DateTime>(sql, "@ProvArt", Provisionsart);
          }

          if (this[CheckType.BetreuerMandant])
          {
            // A contract may link to several client persons and advisors, so one contract can
            // yield several rows and Mandants.
            BetreuerMandanten = new Dictionary<decimal, List<decimal>>();
            var sql = @"SELECT v.ID, mm.Mandant FROM Vertraege v
  INNER JOIN KundenPersonen kp ON kp.PersonID = v.Person
  INNER JOIN Kunden k ON k.ID = kp.KundenID
  INNER JOIN Mitarbeiter m ON m.ID = k.Mitarbeiter
  INNER JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = m.ID WHERE GETDATE() BETWEEN mm.Eintritt AND mm.Austritt AND v.ID IN (SELECT ID FROM #VertragsIDs)";
            dt = con.Fill(sql);
            foreach (DataRow r in dt.Rows)
            {
              var MandantenID = r.Get<decimal>("Mandant");
              var VID = r.Get<decimal>("ID");

              if (!BetreuerMandanten.ContainsKey(VID))
                BetreuerMandanten.Add(VID, new List<decimal>());

              // Removing before adding keeps every Mandant at most once in a contract's list, even
              // when the join returns it more than once.
              BetreuerMandanten[VID].Remove(MandantenID);
              BetreuerMandanten[VID].Add(MandantenID);
            }
          }
        }
      }

      /// <summary>
      /// Reloads the contracts from the database with a fresh DataManager and then evaluates them
      /// with the GP index and the Mitarbeiter lookup.
      /// </summary>
      public void Check()
      {
        var geladeneVertraege = Vertrag.LadeVertraege(this.VertragsIDs);
        Check(geladeneVertraege);
      }

      /// <summary>
      /// Entfernt die Verträge, zu denen benötigte Prüfdaten fehlen, und meldet sie als technische Fehler.
      /// </summary>
      internal List<Vertrag> PruefbareVertraege(IReadOnlyCollection<Vertrag> geladeneVertraege)
      {
        //Nicht gefundene Verträge werden aus der Liste entfernt
        var geladen = geladeneVertraege.ToList();
        // Requested IDs that loaded no contract are reported as technical errors and removed from
        // the ID list.
        var FehlendeVertraege = VertragsIDs.Except(geladen.Select(v => v.ID)).ToArray();
        foreach (var VID in FehlendeVertraege)
          MeldeTechnischenFehler($"Vertrag mit der ID {VID} wurde nicht gefunden!");
        VertragsIDs = VertragsIDs.Except(FehlendeVertraege).ToArray();

        // The three blocks below each run only for an active check. They report and drop contracts
        // for which Setup found no prefetched value, so PruefeVertrag never meets a missing key.
        if (this[CheckType.Regionalbestand])
        {
          var FehlendeTaetigkeiten = geladen.Where(v => !Taetigkeiten.ContainsKey(v.ID));
          foreach (var v in FehlendeTaetigkeiten)
            MeldeTechnischenFehler("Zum Vertrag " + v.Antragsnummer + " konnte die Tätigkeit des Kundenbetreuers nicht ermittelt werden");
          geladen.RemoveAll(v => FehlendeTaetigkeiten.Contains(v));
        }
        

        if (this[CheckType.SPAb])
        {
          var FehlendeSPAbDaten = geladen.Where(v => !SPAbDaten.ContainsKey(v.ID));
          foreach (var v in FehlendeSPAbDaten)
            MeldeTechnischenFehler("Zum Vertrag " + v.Antragsnummer + " konnte das SPAb-Datum nicht ermittelt werden");
          geladen.RemoveAll(v => FehlendeSPAbDaten.Contains(v));
        }

        if (this[CheckType.Vorlauf])
        {
          var FehlendeVorlaufzeit = geladen.Where(v => !VorlaufEnde.ContainsKey(v.ID));
          foreach (var v in FehlendeVorlaufzeit)
            MeldeTechnischenFehler("Zum Vertrag " + v.Antragsnummer + " konnte das Ende der Vorlaufzeit nicht bestimmt werden");
          geladen.RemoveAll(v => FehlendeVorlaufzeit.Contains(v));
        }

        // Only these contracts reach Pruefe and get an entry in VertragsProbleme.
        return geladen;
      }

      /// <summary>
      /// Path used by Check(): the GP status comes from the global GP index and the advisor's ID
      /// from a new Mitarbeiter built for each contract.
      /// </summary>
      internal void Check(IReadOnlyCollection<Vertrag> geladeneVertraege)
      {
        Kunde.GPIndex gp;
        var daten = LadePruefdaten(geladeneVertraege, out gp);
        // The two delegates are the only parts that differ from CheckVorbereitet; everything else
        // Pruefe reads from the Pruefdaten and from the dictionaries filled by Setup.
        Pruefe(daten, id => new Mitarbeiter(id).MitarbeiterID, id => gp[id] );
      }

      /// <summary>
      /// Loads everything Pruefe needs for the loaded contracts. With auftragslokal the GP index is
      /// not loaded, because BereitePruefungVor loads GP states for the affected customers instead.
      /// </summary>
      private Pruefdaten LadePruefdaten(IReadOnlyCollection<Vertrag> geladeneVertraege, out Kunde.GPIndex gp, bool auftragslokal = false)
      {
        var KundenIDs = geladeneVertraege.Select(v => v.Kunde).Distinct().ToArray();
        // Customers are loaded for all given contracts, including those PruefbareVertraege removes
        // next.
        Kunden = Alnolin.DBSpecial.Helper.Kunde.GetKunden(KundenIDs).ToDictionary(k => k.KID, k => k);
        #region Verschlanke und unterstütze Daten

        // Filtering comes before the following queries, so those queries use only contracts that
        // will really be checked.
        var vertraege = PruefbareVertraege(geladeneVertraege);

        var VertragsIDs = vertraege.Select(v => v.ID).Distinct().ToArray();
        var VertraegeMitUeberfaelligenServiceauftraegen = UeberfaelligeServiceauftraege(VertragsIDs);

        var bavVertraege = GetBavVertraege(VertragsIDs);
        var bavHaushalte = Alnolin.DBSpecial.Helper.Kunde.BavHaushalte(KundenIDs).ToList();
        var Dokumenttypen = Alnolin.DBSpecial.Helper.Kunde.GetDokumenttypen(KundenIDs);

        var vidx = GetFreigaben();

        var direktvertraege = Mitarbeiter.LadeDirektvertraege();

        // gp is null when auftragslokal is true, so this result must not be used with
        // Check(IReadOnlyCollection).
        gp = auftragslokal ? null : Alnolin.DBSpecial.Helper.Kunde.GetGPIndex(MAX_GP_ALTER);
        #endregion

        return new Pruefdaten()
        {
          Vertraege = vertraege,
          Kunden = Kunden,
          Serviceauftraege = VertraegeMitUeberfaelligenServiceauftraegen,
          BavVertraege = bavVertraege,
          BavHaushalte = bavHaushalte,
          Dokumenttypen = Dokumenttypen,
          Freigaben = vidx,
          Direktvertraege = direktvertraege
        };
      }

      /// <summary>
      /// Opens a connection only for loading the preparation data; CheckVorbereitet then works from
      /// the returned Pruefdaten.
      /// </summary>
      internal Pruefdaten BereitePruefungVor(IReadOnlyCollection<Vertrag> geladeneVertraege)
      {
        using (var Connection = ConnectionManager.GetConnection())
        {
          return BereitePruefungVor(geladeneVertraege, Connection);
        }
      }

      internal Pruefdaten BereitePruefungVor(IReadOnlyCollection<Vertrag> geladeneVertraege,
        DbConnection connection)
      {
        // Loads without the GP index, and the GP states and Mitarbeiter are loaded below instead.
        var daten = LadePruefdaten(geladeneVertraege, out var gp, true);


        // BAV contracts are left out of the extra loading because Pruefe skips their checks.
        var vertraege = daten.Vertraege.Where(v => !daten.BavVertraege.Contains(v.ID)).ToArray();

        // GP states keyed by customer ID, read on the caller's connection for the customers of the
        // contracts that will be checked.
        daten.Gespraechsprotokolle =
          AuftragsGespraechsprotokolle.Lade(connection, vertraege.Select(v => v.Kunde));


        // Maps each advisor ID to the ID of the loaded Mitarbeiter. An advisor missing here makes
        // CheckVorbereitet throw for that contract.
        daten.MitarbeiterIDs = Mitarbeiter
          .Load(vertraege.Select(v => v.Betreuer).Distinct().ToArray())
          .ToDictionary(m => m.MitarbeiterID, m => m.MitarbeiterID);



        return daten;
      }

      /// <summary>
      /// Second step after BereitePruefungVor. It takes advisor IDs and GP states from the
      /// Pruefdaten, so apart from these delegates it needs no database access.
      /// </summary>
      internal void CheckVorbereitet(Pruefdaten daten)
      {
        Pruefe(daten, id =>
        {
          // A missing advisor ends the whole run with an exception, not with a message for one
          // contract.
          if (!daten.MitarbeiterIDs.TryGetValue(id, out var mid)) throw new ApplicationException($"Mitarbeiter nicht gefunden, ID={id}");
          return mid;
        }, id => daten.Gespraechsprotokolle[id]);
      }

      /// <summary>
      /// Creates a ProvInfos for each contract and runs the customer and contract checks. Each
      /// check adds a message only when it is active and its condition holds, and it adds it
      /// through the action that decides the message type.
      /// </summary>
      private void Pruefe(Pruefdaten daten, Func<decimal, decimal> mitarbeiterID, Func<decimal, Kunde.GPStatus> gpStatus)
      {
        var vertraege = daten.Vertraege;
        Kunden = daten.Kunden;
        var VertraegeMitUeberfaelligenServiceauftraegen = daten.Serviceauftraege;
        var bavVertraege = daten.BavVertraege;
        var BavHaushalte = daten.BavHaushalte;
        var Dokumenttypen = daten.Dokumenttypen;
        var VIdx = daten.Freigaben;
        var DVs = daten.Direktvertraege;

        foreach (var v in vertraege)
        {
          var info = new ProvInfos {Provisionsart = Provisionsart, VertragsID = v.ID};
          // The entry is added before any check, so every contract passed in appears in
          // VertragsProbleme, including those that are skipped.
          VertragsProbleme.Add(v.ID, info);

          // BAV contracts keep an empty message list, so they count as eligible without any check.
          if (bavVertraege.Contains(v.ID)) continue;

          Vorpruefung(v, info);

          PruefeKunde(v, info);

          PruefeVertrag(v, info);
        }

        // The customer must be in Kunden; a contract whose customer was not loaded throws
        // KeyNotFoundException here.
        void PruefeKunde(Vertrag vertrag, ProvInfos infos)
        {
          var k = Kunden[vertrag.Kunde];
          // The three GP checks compare this status with rising levels: a status below Erstellt
          // fires all three, and one that reaches Angehaengt but not Unterschrieben fires only
          // GPSig.
          var gps = gpStatus(k.KID);
          // Customer problems are recorded as Stoerung, while the contract checks below mostly
          // record Einschraenkung.
          Pruefen(CheckType.GP, gps < Alnolin.DBSpecial.Helper.Kunde.GPStatus.Erstellt, infos.Stoerung, "Kein oder kein geeignetes Gesprächsprotokoll hinterlegt");
          Pruefen(CheckType.GPDok, gps < Alnolin.DBSpecial.Helper.Kunde.GPStatus.Angehaengt, infos.Stoerung, "Kein Gesprächsprotokoll im DMS");
          Pruefen(CheckType.GPSig, gps < Alnolin.DBSpecial.Helper.Kunde.GPStatus.Unterschrieben, infos.Stoerung, "Kein signiertes Gesprächsprotokoll im DMS");

          Pruefen(CheckType.Nacharbeiten, HatUeberfaelligeNacharbeit(vertrag), infos.Stoerung, "Für den Vertrag liegt ein überfälliger Serviceauftrag vor");
          // Dokumenttypen holds flags for each customer, so several document types can be present
          // at once and are tested one at a time.
          Pruefen(CheckType.UnterlagenBavHaushalt, IstBavHaushalt(k) && !HatDokument(k, Dokumenttyp.Datenschutzerklaerung),
            infos.Stoerung,
            "Für den BAV-Haushalt fehlt eine Datenschutzerklärung");
          // Private customers need both documents. Companies are split by JuristischePerson: legal
          // entities need only the Maklervertrag, while other companies need both.
          Pruefen(CheckType.UnterlagenPrivat,
            !k.Firma && (!HatDokument(k, Dokumenttyp.Datenschutzerklaerung) || !HatDokument(k, Dokumenttyp.Maklervertrag)),
            infos.Stoerung,
            "Keine Person im Haushalt hat sowohl Datenschutzerklärung als auch Maklervertrag");
          Pruefen(CheckType.UnterlagenUnternehmen, k.Firma && k.JuristischePerson && !HatDokument(k, Dokumenttyp.Maklervertrag),
            infos.Stoerung, "Für das Kapitalunternehmen fehlt ein Maklervertrag");
          Pruefen(CheckType.UnterlagenUnternehmen2,
            k.Firma && !k.JuristischePerson &&
            (!HatDokument(k, Dokumenttyp.Datenschutzerklaerung) || !HatDokument(k, Dokumenttyp.Maklervertrag)),
            infos.Stoerung, "Dem Personenunternehmen fehlt die Datenschutzerklärung oder der Maklervertrag");
        }

        // Contract-level checks. Most add an Einschraenkung, and only a BetreuerMandant without
        // any Mandant adds an Error.
        void PruefeVertrag(Vertrag vertrag, ProvInfos infos)
        {
          #region Einschränkungen

          Pruefen(CheckType.Statusgruppe, !vertrag.IstAusStatusgruppe("Vertrag"), infos.Einschraenkung, "Vertrag ist nicht aus der Statusgruppe Vertrag");
          Pruefen(CheckType.Status, !StringEx.Equali(vertrag.Vertragsstatus, "Vertrag", StringComparison.InvariantCultureIgnoreCase),
            infos.Einschraenkung, "Vertrag hat nicht den Status 'Vertrag'");

          // Four fixed product IDs are excluded under the Conti check.
          Pruefen(CheckType.Conti, new[]{3596.0m, 19264.0m, 19115.0m, 18646.0m}.Contains(vertrag.Produkt), infos.Einschraenkung, "Nicht SP-fähiges Conti-Produkt");

          Pruefen(CheckType.Spartengruppe, NichtSPGruppen.Any(s => StringEx.Equali(s, vertrag.Spartengruppe, StringComparison.InvariantCultureIgnoreCase)),
            infos.Einschraenkung, "Produkt aus Sparte '" + vertrag.Spartengruppe + "'");

          // The null check and the key check keep this safe when the Regionalbestand data was not
          // loaded because the check is inactive.
          Pruefen(CheckType.Regionalbestand, Taetigkeiten?.ContainsKey(vertrag.ID) == true && StringEx.Equali(Taetigkeiten[vertrag.ID], "Regionalbestand", StringComparison.InvariantCultureIgnoreCase),
            infos.Einschraenkung, "Vertrag im Regionalbestand");

          // SPAbDaten is indexed only when the check is active, because only then was it filled
          // and cleaned of missing keys.
          if (this[CheckType.SPAb])
          {
            var VSPAbDatum = SPAbDaten[vertrag.ID];
            Pruefen(CheckType.SPAb, VSPAbDatum > DateTime.Now, infos.Einschraenkung,
              $"Serviceprovision ist frühestens ab {VSPAbDatum:d} möglich (Festlegung im Vertrag)");
          }

          if (this[CheckType.Vorlauf])
          {
            var VorlaufEndet = VorlaufEnde[vertrag.ID];
            Pruefen(CheckType.Vorlauf, VorlaufEndet > DateTime.Now, infos.Einschraenkung,
              infos.Provisionsart + " ist frühestens ab dem " + VorlaufEndet.ToShortDateString() +
              ", dem Ende der Vorlaufzeit möglich (Festlegung in der Provisionsformel");
          }

          // With no Mandant found for the advisor an Error is added. Otherwise an Einschraenkung
          // is added when the contract's Mandant is not among the advisor's current ones.
          if (this[CheckType.BetreuerMandant])
          {
            Pruefen(CheckType.BetreuerMandant, !BetreuerMandanten.ContainsKey(vertrag.ID), infos.Error,
              "Für den Betreuer konnte kein Mandant ermittelt werden.");
            if (BetreuerMandanten.ContainsKey(vertrag.ID))
              Pruefen(CheckType.BetreuerMandant,
                !BetreuerMandanten[vertrag.ID].Contains(vertrag.Mandant),
                infos.Einschraenkung, "Der Kundenbetreuer arbeitet zurzeit nicht für den Vertragsmandanten");
          }

          // Maps the advisor's ID through the delegate chosen by Check or CheckVorbereitet before
          // direct contracts are compared.
          var Kundenbetreuer = mitarbeiterID(vertrag.Betreuer);

          Pruefen(CheckType.Direktvertrag, HatDirektvertrag(vertrag.Gesellschaft, Kundenbetreuer, vertrag.Sparte), infos.Einschraenkung, "Der Kundenbetreuer hat einen Direktvertrag");

          // Looks the contract and provision type up in the preloaded VertragsIndex rather than
          // querying FreigabeExistiert for each contract.
          Pruefen(CheckType.FreigabeExistiert, FreigabeVorhanden(vertrag.ID, infos.Provisionsart), infos.Einschraenkung, $"Für diesen Vertrag existiert bereits eine Freigabe für {infos.Provisionsart}, eine weitere wird nicht erzeugt");

          Pruefen(CheckType.Beitragsfrei, StringEx.Equali(vertrag.Vertragsstatus, "Beitragsfrei", StringComparison.InvariantCultureIgnoreCase), infos.Einschraenkung, "Vertrag ist beitragsfrei");
          Pruefen(CheckType.Einmalbeitrag, StringEx.Equali(vertrag.Zahlweise.ToString(), "E", StringComparison.InvariantCultureIgnoreCase), infos.Einschraenkung, "Vertrag mit Einmalbeitrag");

          #endregion Einschränkungen
        }

        // Adds the message only when the check is active and its condition is true. Both values
        // are computed before the call, so an inactive check still evaluates its condition.
        void Pruefen(CheckType ct, bool CheckErgebnis, Action<string, CheckType> fncAktion, string Text)
        {
          if (this[ct] & CheckErgebnis) fncAktion(Text, ct);
        }

        bool IstBavHaushalt(Kunde kunde)
        {
          return BavHaushalte.Contains(kunde.KID);
        }

        bool HatUeberfaelligeNacharbeit(Vertrag vertrag)
        {
          return VertraegeMitUeberfaelligenServiceauftraegen.Contains(vertrag.ID);
        }

        // True only when the customer has flags and all bits of t are set.
        bool HatDokument(Kunde kunde, Dokumenttyp t)
        {
          return Dokumenttypen.ContainsKey(kunde.KID) && (Dokumenttypen[kunde.KID] & t) == t;
        }

        bool FreigabeVorhanden(decimal VertragsID, string Art)
        {
          return VIdx[VertragsID, Art];
        }

        // A direct contract counts only when Gesellschaft, advisor and the contract's Sparte all
        // match.
        bool HatDirektvertrag(decimal g, decimal m, string Sparte)
        {
          return DVs.Any(dv => dv.GesellschaftsId == g && dv.MitarbeiterId == m && dv.Sparten.Contains(Sparte));
        }
      }

      /// <summary>
      /// Compared case-insensitively with the contract's Spartengruppe in the Spartengruppe check.
      /// </summary>
      public  static readonly string[] NichtSPGruppen =
        new[] {"Bankprodukte", "Sonstige", "Krankenversicherung", "Investment (offen)"};

      /// <summary>
      /// Technical errors get no Pruefungsart of their own, so the property keeps the first
      /// CheckType value.
      /// </summary>
      private void MeldeTechnischenFehler(string text)
      {
        TechnischeFehler.Add(new ProvFehler { Text = text });
      }

      internal static void Vorpruefung(Vertrag v, ProvInfos i)
      {
      }

      /// <summary>
      /// Carries the data loaded for one check run. Gespraechsprotokolle and MitarbeiterIDs are
      /// filled only by BereitePruefungVor and are read only by CheckVorbereitet.
      /// </summary>
      internal sealed class Pruefdaten
      {
        internal List<Vertrag> Vertraege;
        internal Dictionary<decimal, Kunde> Kunden;
        internal decimal[] Serviceauftraege;
        internal decimal[] BavVertraege;
        internal List<decimal> BavHaushalte;
        internal Dictionary<decimal, Dokumenttyp> Dokumenttypen;
        internal VertragsIndex Freigaben;
        internal List<Mitarbeiter.DVInfo> Direktvertraege;
        internal Dictionary<decimal, Kunde.GPStatus> Gespraechsprotokolle;
        internal Dictionary<decimal, decimal> MitarbeiterIDs;
      }
    }

    /// <summary>
    /// Check result for one contract. Messages of every kind count against eligibility.
    /// </summary>
    public class ProvInfos
    {
      public string Provisionsart { get; set; }

      public decimal VertragsID { get; set; }

      /// <summary>
      /// Any Einschraenkung, Stoerung or Error makes the contract not eligible.
      /// </summary>
      public bool Provisionsfaehig => Meldungen.Count == 0;

      /// <summary>
      /// Einschraenkung, Stoerung and Error have the same signature, so Pruefe can pass the right
      /// one as the action that decides the message type.
      /// </summary>
      internal void Einschraenkung(string text, CheckType ct)
      {
        Meldungen.Add(new ProvEinschraenkung { Text = text, Pruefungsart = ct });
      }

      internal void Stoerung(string text, CheckType ct)
      {
        Meldungen.Add(new ProvStoerung { Text = text, Pruefungsart = ct });
      }

      internal void Error(string text, CheckType ct)
      {
        Meldungen.Add(new ProvFehler { Text = text, Pruefungsart = ct });
      }

      public List<ProvProblem> Meldungen { get; set; } = new List<ProvProblem>();
    }

    /// <summary>
    /// Base of all messages. ProvFehler derives from it directly, while Einschraenkung and Stoerung
    /// derive through ProvMeldung, so callers can tell errors from findings by type.
    /// </summary>
    public abstract class ProvProblem
    {
      public string Text { get; set; }
      public CheckType Pruefungsart { get; set; }
    }

    public class ProvFehler : ProvProblem
    {
    }

    public abstract class ProvMeldung : ProvProblem
    {

    }

    public class ProvEinschraenkung : ProvMeldung
    {
    }

    public class ProvStoerung : ProvMeldung
    {
    }

    #endregion Vertragsprüfung
  }
}
