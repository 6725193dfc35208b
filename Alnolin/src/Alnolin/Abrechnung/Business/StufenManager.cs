/*
 * Loads employee levels with their validity periods, keyed by client and then employee ID, and
 * returns the level valid at a given date. The single query in the constructor uses the same
 * empty-list filter convention as the structure lookups, and the data is not refreshed afterwards.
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
  /// Stufe holds the Karriereplan ID that the query reads as Stufe.
  /// </summary>
  public class MitarbeiterStufe
  {
    public int Stufe;
    public Zeitraum Zeitraum;
    public decimal Mitarbeiter;
    public decimal Mandant;

    public MitarbeiterStufe(int stufe, DateTime beginn, DateTime ende, decimal mitarbeiter, decimal mandant)
    {
      Stufe = stufe;
      Zeitraum = new Zeitraum(beginn, ende, true);
      Mitarbeiter = mitarbeiter;
      Mandant = mandant;
    }
  }

  public class StufenManager : BaseManager
  {
    Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStufe>>> Stufen { get; set; }

    public StufenManager(DataManager dm, IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter) : base(dm)
    {
      Stufen = LoadStufen(Mandanten, Mitarbeiter);
    }

    static Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStufe>>> LoadStufen(IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter)
    {
      Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStufe>>> Ergebnis = new Dictionary<decimal, /*MandantenID*/Dictionary<decimal, /*MitarbeiterID*/List<MitarbeiterStufe>>>();
      string sql = @"SELECT k.ID As Stufe, ms.Beginn, ms.Ende, ms.Mitarbeiter, k.Mandanten FROM Mitarbeiterstufe ms inner join Karriereplan k on k.id = ms.Karriereplan WHERE ('{0}' = '' OR ms.Mitarbeiter IN ({2})) AND ('{1}' = '' OR k.Mandanten IN ({3}))";
      string maListe = Mitarbeiter.Concatenate(","), mandListe = Mandanten.Concatenate(",");
      // An empty list yields '' = '' and IN (NULL), so that filter passes every row.
      sql = string.Format(sql, maListe, mandListe, maListe == "" ? "NULL" : maListe, mandListe == "" ? "NULL" : mandListe);

      using (var cnn = ConnectionManager.GetConnection())
      {
        DataTable t = cnn.Fill(sql);
        foreach (DataRow r in t.Rows)
        {
          // Direct casts require the columns to be decimal; a NULL or another type throws
          // InvalidCastException.
          decimal mn = (decimal) r[@"Mandanten"];
          decimal mt = (decimal) r[@"Mitarbeiter"];
          if (!Ergebnis.ContainsKey(mn)) Ergebnis.Add(mn, new Dictionary<decimal, List<MitarbeiterStufe>>());
          if (!Ergebnis[mn].ContainsKey(mt)) Ergebnis[mn].Add(mt, new List<MitarbeiterStufe>());
          // The ID is cast to int via decimal, which truncates any fraction and throws
          // OverflowException outside the int range.
          Ergebnis[mn][mt].Add(new MitarbeiterStufe((int)(decimal)r[@"Stufe"], (DateTime)r[@"Beginn"], (DateTime)r[@"Ende"], mt, mn));
        }
      }

      return Ergebnis;
    }

    public MitarbeiterStufe this[decimal Mandant, decimal Mitarbeiter, DateTime Stichtag]
    {
      get
      {
        // Null for an unknown client or employee, or when no period contains Stichtag; with
        // overlapping periods, the first row in query order wins, and the query sets no ORDER BY.
        return Stufen.NullDef(Mandant)?.NullDef(Mitarbeiter)?.FirstOrDefault(s => s.Zeitraum.Contains(Stichtag));
      }
    }
  }
}
