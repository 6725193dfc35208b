/*
 * Computes a flat commission for the AV1 of one contract and records it as two opposite bookings.
 * Setup must run before BucheProvision: it resolves the client's credit and debit accounts, then
 * the AV1's level at the comparison date, then the flat formula for that level. If any of these
 * steps fails, a message is reported and formel stays null, which turns BucheProvision into a
 * no-op. BucheProvision evaluates the formula, rejects an amount larger than the success
 * commission, and appends a credit booking and a matching debit booking to Ergebnis.
 */
using System.Collections.Generic;

namespace Alnolin.Abrechnung.Business
{
  public class PauschalAbrechnung : VertragsTeilAbrechnung
  {
    /// <summary>
    /// Message codes that the Melden(int) override turns into the full text before passing it to
    /// Melden(string).
    /// </summary>
    const int MSG_KEINE_PAUSCHALKONTEN = 1;
    const int MSG_KEINE_STUFE = 2;

    public Pauschalkonten Konten = null;
    string formel;

    internal override void Melden(int Meldung)
    {
      switch (Meldung)
      {
        case MSG_KEINE_PAUSCHALKONTEN: Melden("Gutschriftskonto und/oder Belastungskonto nicht im Mandanten festgelegt! Die Pauschalprovision wird daher nicht weiter berücksichtigt."); break;
        case MSG_KEINE_STUFE: Melden($"Stufe des AV1 (ID {v.AV1}) bei seinem Mandanten (ID {v.Mandant}) konnte zum Vergleichsdatum {f.Vergleichsdatum.ToShortDateString()} nicht ermittelt werden! Die Pauschalprovision wird daher nicht weiter berücksichtigt."); break;
      }
    }

    /// <summary>
    /// Collects the bookings; each call of BucheProvision that books appends two more entries.
    /// </summary>
    public List<Ausgangsbuchung> Ergebnis { get; private set; } = new List<Ausgangsbuchung>();
    public PauschalAbrechnung(NormalAbrechnung a) : base(a) { }

    public void Setup()
    {
      Konten = GetPauschalkonten();
      if (Konten == null) return;
      LoadProvisionsformel();
    }

    public void BucheProvision()
    {
      // Null when Setup was not called or stopped at missing accounts, a missing level or a search
      // with no result.
      if (formel == null) return;
      // erst bei BucheProvision berechnen, da erst hier die Fristen sowie die Ausschlussgründe vollständig behandelt/gesetzt werden
      decimal pausch = v.Provisionsberechnung(formel, f);
      // The overpayment check runs before the zero and account checks, so a too-large amount
      // throws even when no booking would follow.
      PruefeAufUeberzahlung(pausch);
      // A zero amount books nothing; otherwise the same amount goes in positive on the credit
      // account and negative on the debit account, so the pair sums to zero.
      if (pausch == 0 || Konten == null || Konten.Gutschriftskonto < 0 || Konten.Belastungskonto < 0) return;
      Add(pausch, Konten.Gutschriftskonto);
      Add(-pausch, Konten.Belastungskonto);
      Abrechnung.Melden($"{pausch} Euro Pauschalprovision wurden für den AV1 vom Gutschriftskonto des Mandanten gegen das Belastungskonto des Mandanten gebucht");
    }

    private void PruefeAufUeberzahlung(decimal Pauschalbetrag)
    {
      // With an amount of 50 and success commission of 80 this returns; with 100 against 80 it
      // falls through.
      if (Pauschalbetrag <= Abrechnung.Erfolgsprovision) return;
      // Reaching this line means the amount exceeds the success commission; it is still accepted
      // when both are zero or negative, e.g. -5 against -10.
      if (Pauschalbetrag <= 0 && Abrechnung.Erfolgsprovision <= 0) return;
      throw new AbrechnungsException("Es soll mehr Pauschalprovision gezahlt werden als Erfolgsprovision angefallen ist");
    }

    // Führt die Buchung des Pauschalbetrages für einen AV1 durch
    public void Add(decimal Pauschalbetrag, decimal Konto)
    {
      Ergebnis.Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, Konto, Pauschalbetrag, Pauschalbetrag, Beteiligungsarten.Pauschale, v.AV1, Provisionsrollen.AV1, null, Abrechnung.Username));
    }

    // Ermittelt die Pauschalkonten des Mandanten
    Pauschalkonten GetPauschalkonten()
    {
      // Negative account numbers are treated the same as missing accounts.
      Pauschalkonten P = v.dm.Pauschal[v.Mandant];

      // wurden im AV1-Mandanten Pauschalkonten festgelegt
      if (P == null || P.Gutschriftskonto < 0 || P.Belastungskonto < 0)
      {
        Melden(MSG_KEINE_PAUSCHALKONTEN);
        return null;
      }

      return P;
    }

    void LoadProvisionsformel()
    {
      // AV1-Stufen ermitteln
      MitarbeiterStufe AV1Stufe = GetAV1Stufe();
      if (AV1Stufe == null) return;

      // für die AV1-Stufe eine Provisionsformel bestimmen
      Vertrag.Prozentesuchergebnis R = v.ProzenteSuche(v.AV1, v.Produkt, v.Mandant, f.Provisionsart, f.Vergleichsdatum, AV1Stufe.Stufe, true);
      // A null search result also leaves formel null.
      formel = R?.Pauschformel;
    }

    MitarbeiterStufe GetAV1Stufe()
    {
      // Takes the level whose period contains the comparison date; null is reported and stops
      // Setup.
      MitarbeiterStufe AV1Stufe = v.dm.Stufen[v.Mandant, v.AV1, f.Vergleichsdatum];
      if (AV1Stufe == null)
      {
        Melden(MSG_KEINE_STUFE);
        return null;
      }
      return AV1Stufe;
    }
  }
}
