/*
 * Builds, for a client, an employee and a reference date, the chain from that employee up through
 * each direct superior. The constructor loads two lookups keyed by client and then employee ID:
 * Ausgangsmitarbeiter holds the employee's own membership rows, and Strukturen holds direct
 * superior relations. The indexer first picks the employee's membership row valid at the date. It
 * then repeatedly follows the one superior relation valid at that date until none is left, and
 * throws if a level has several superiors or an ID repeats.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Alnolin.DBSpecial.Helper;
using BJ.Chronos;
using NORDEREN.Collections;
using NORDEREN.DB;

namespace Alnolin.Abrechnung.Business
{
  /// <summary>
  /// In structure rows Mitarbeiter is the subordinate, while Vorgesetzter, Name, Status and the
  /// flag describe the superior; in starting rows both IDs are the employee itself.
  /// </summary>
  public class MitarbeiterStrukt
  {
    public decimal Vorgesetzter { get; set; }
    public string Status { get; set; }
    public bool WeiterAbrechnen { get; set; }
    public string Name { get; set; }
    public decimal Mitarbeiter { get; set; }
    public decimal Mandant { get; set; }
    /// <summary>
    /// StruktZeitraum is the period of the relation, and MMZeitraum is the membership of
    /// Vorgesetzter at the client.
    /// </summary>
    public Zeitraum StruktZeitraum;
    public Zeitraum MMZeitraum;

    public MitarbeiterStrukt(decimal vorgesetzter, string status, bool abrechnung, string name, decimal mitarbeiter, decimal mandant, DateTime beginn, DateTime ende, DateTime eintritt, DateTime austritt)
    {
      Vorgesetzter = vorgesetzter;
      Status = status;
      WeiterAbrechnen = abrechnung;
      Name = name;
      Mitarbeiter = mitarbeiter;
      Mandant = mandant;
      StruktZeitraum = new Zeitraum(beginn, ende, true);
      MMZeitraum = new Zeitraum(eintritt, austritt, true);
    }
  }

  public class StrukturManager : BaseManager
  {
    /// <summary>
    /// Rebuilt on every access from all structure rows of all clients; duplicates are kept.
    /// </summary>
    public List<decimal> VorgesetztenIDs
    {
      get
      {
        List<decimal> VT = new List<decimal>();
        foreach (decimal m in Strukturen.Keys)
          foreach (decimal mt in Strukturen[m].Keys)
            foreach (MitarbeiterStrukt ma in Strukturen[m][mt])
              VT.Add(ma.Vorgesetzter);
        return VT;
      }
    }

    /// <summary>
    /// Keyed by client and subordinate ID; a subordinate may have several rows over time or for
    /// several memberships of the superior.
    /// </summary>
    Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> Strukturen { get; set; }
    /// <summary>
    /// Keyed by client and employee ID, with one row per membership.
    /// </summary>
    Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> Ausgangsmitarbeiter { get; set; }

    /// <summary>
    /// An empty Mandanten or Mitarbeiter sequence disables that filter in the queries, so every row
    /// is loaded.
    /// </summary>
    public StrukturManager(DataManager dm, IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter) : base(dm)
    {
      Strukturen = LoadStrukturen(Mandanten);
      Ausgangsmitarbeiter = LoadAusgangsmitarbeiter(Mandanten, Mitarbeiter);
    }

    public List<MitarbeiterStrukt> this[decimal Mandant, decimal Mitarbeiter, DateTime Stichtag]
    {
      get
      {
        // zuerst den Ausgangsmitarbeiter finden
        MitarbeiterStrukt MA = Ausgangsmitarbeiter.NullDef(Mandant)?.NullDef(Mitarbeiter)?.FirstOrDefault(s => s.MMZeitraum.Contains(Stichtag));
        if (MA == null)
          return null;

        // dann zusammenbauen
        List<MitarbeiterStrukt> Ergebnis = new List<MitarbeiterStrukt>(1) { MA };
        // aber auf Kreise prüfen
        HashSet<decimal> MAID = new HashSet<decimal>() { Mitarbeiter };
        decimal maID = Mitarbeiter;

        while (true)
        {
          // Strukturen kann für VZen null sein
          // A supervisor with several memberships at the client has a row for each; the one
          // valid at the reference date is kept, else the first.
          List<MitarbeiterStrukt> VZ = Strukturen.NullDef(Mandant)?.NullDef(maID)?.Where(s => s.StruktZeitraum.Contains(Stichtag))
            .GroupBy(s => s.Vorgesetzter).Select(g => g.FirstOrDefault(s => s.MMZeitraum.Contains(Stichtag)) ?? g.First()).ToList();
          // No superior valid at the date ends the chain, so the result always holds at least the
          // starting row.
          if ((VZ == null) || (VZ.Count == 0))
            return Ergebnis;

          // mehr als einen Vz kann es wohl nicht geben
          if (VZ.Count > 1)
            throw new AbrechnungsException("Mehrere direkte Vorgesetzte gefunden");
          MitarbeiterStrukt Vorgesetzter = VZ[0];

          // und ist der Vorgesetzte schon vorgekommen
          if (!MAID.Add(Vorgesetzter.Vorgesetzter))
            throw new AbrechnungsException("Vorgesetzter hierarchisch doppelt");

          // For A under B and B under C, the result is [A's own row, relation A→B, relation B→C],
          // with index 0 being the starting employee.
          Ergebnis.Add(Vorgesetzter);
          // The next pass looks up the relation whose subordinate is this superior.
          maID = Vorgesetzter.Vorgesetzter;
        }
      }
    }

    /// <summary>
    /// Loads only direct relations, joined to the superior's membership at the same client. A
    /// missing exit date becomes '31.12.9999' and a missing entry date becomes '01.01.1970'.
    /// </summary>
    static Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> LoadStrukturen(IEnumerable<decimal> Mandanten)
    {
      Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> Ergebnis = new Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>>();
      string sql = @"SELECT strukt.Vorgesetzter, m.Status, IsNull(mm.Austritt, '31.12.9999') As Austritt, IsNull(mm.Abrechnung,0) as Abrechnung,
  dbo.Vollername(m.Vorname, m.Name) + ' (' + m.nummer + ')' as Name, strukt.Mitarbeiter, strukt.Mandant,
  strukt.Beginn, strukt.Ende, IsNull(mm.Eintritt, '01.01.1970') As Eintritt
FROM MitarbeiterStrukt strukt
  INNER JOIN Mitarbeiter m ON strukt.Vorgesetzter = m.ID
  INNER JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = strukt.Vorgesetzter
WHERE strukt.Direkt = 1 AND ('{0}' = '' OR strukt.Mandant IN ({1})) AND strukt.Mandant=mm.Mandant";
      string liste = Mandanten.Concatenate(",");
      // With clients {3,7} the filter reads "'3,7' = '' OR strukt.Mandant IN (3,7)"; with none it
      // reads "'' = '' OR strukt.Mandant IN (NULL)", which keeps the SQL valid and passes every
      // row.
      sql = string.Format(sql, liste, liste == "" ? "NULL" : liste);

      using (var cnn = ConnectionManager.GetConnection())
      {
        DataTable t = cnn.Fill(sql);
        foreach (DataRow r in t.Rows)
        {
          // Abrechnung is read as short; only 1 makes WeiterAbrechnen true, and NULL has already
          // become 0.
          MitarbeiterStrukt MA = new MitarbeiterStrukt
          (
            r.Field<decimal>(@"Vorgesetzter"),
            r.Field<string>(@"Status"),
            (r.Field<short>(@"Abrechnung") == 1),
            r.Field<string>(@"Name"),
            r.Field<decimal>(@"Mitarbeiter"),
            r.Field<decimal>(@"Mandant"),
            r.Field<DateTime>(@"Beginn"),
            r.Field<DateTime>(@"Ende"),
            r.Field<DateTime>(@"Eintritt"),
            r.Field<DateTime>(@"Austritt")
          );

          // Drops relations during which the superior was never a member of the client.
          if (MA.MMZeitraum.Intersect(MA.StruktZeitraum).Empty)
            continue;

          // Inner dictionaries and lists are created on first use per client and employee.
          if (!Ergebnis.ContainsKey(MA.Mandant)) Ergebnis.Add(MA.Mandant, new Dictionary<decimal, List<MitarbeiterStrukt>>());
          if (!Ergebnis[MA.Mandant].ContainsKey(MA.Mitarbeiter)) Ergebnis[MA.Mandant].Add(MA.Mitarbeiter, new List<MitarbeiterStrukt>());
          Ergebnis[MA.Mandant][MA.Mitarbeiter].Add(MA);
        }
      }

      return Ergebnis;
    }

    static Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> LoadAusgangsmitarbeiter(IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter)
    {
      Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>> Ergebnis = new Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStrukt>>>();

      string sql = @"SELECT m.ID AS Mitarbeiter, m.Status,
  IsNull(mm.Austritt, '31.12.9999') AS Austritt, IsNull(mm.Abrechnung, 0) AS Abrechnung,
  dbo.Vollername(m.Vorname, m.Name) + ' (' + m.Nummer + ')' AS Name, mm.Mandant,
  IsNull(mm.Eintritt, '01.01.1970') AS Eintritt
FROM Mitarbeiter m
INNER JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = m.ID
WHERE ('{0}' = '' OR m.ID IN ({2})) AND ('{1}' = '' OR mm.Mandant IN ({3}))";
      // Employee IDs are deduplicated before being placed into the IN list.
      string maListe = Mitarbeiter.Distinct().Concatenate(","), mandListe = Mandanten.Concatenate(",");
      sql = string.Format(sql, maListe, mandListe, maListe == "" ? "NULL" : maListe, mandListe == "" ? "NULL" : mandListe);

      using (var cnn = ConnectionManager.GetConnection())
      {
        DataTable t = cnn.Fill(sql);
        foreach (DataRow r in t.Rows)
        {
          decimal M = r.Field<decimal>(@"Mitarbeiter");
          decimal P = r.Field<decimal>(@"Mandant");
          DateTime E = r.Field<DateTime>(@"Eintritt"),
                   A = r.Field<DateTime>(@"Austritt");

          // Both IDs are the employee and both periods are the membership, so the indexer's
          // MMZeitraum test selects the membership valid at the date.
          MitarbeiterStrukt MA = new MitarbeiterStrukt
          (
            M,
            r.Field<string>(@"Status"),
            (r.Field<short>(@"Abrechnung") == 1),
            r.Field<string>(@"Name"),
            M,
            P,
            E,
            A,
            E,
            A
          );

          if (!Ergebnis.ContainsKey(P)) Ergebnis.Add(P, new Dictionary<decimal, List<MitarbeiterStrukt>>());
          if (!Ergebnis[P].ContainsKey(M)) Ergebnis[P].Add(M, new List<MitarbeiterStrukt>());
          // Several memberships at one client give several rows; the indexer takes the first one
          // containing the date.
          Ergebnis[P][M].Add(MA);
        }
      }

      return Ergebnis;
    }

  }
}
