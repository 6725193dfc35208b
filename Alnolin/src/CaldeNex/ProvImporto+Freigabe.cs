/*
 * Turns one matched contract plus an imported amount into a commission release (Freigabe), or logs
 * the reason and returns null. CreateFreigabe first runs rejecting checks and non-blocking
 * warnings. The rejecting checks are the storno sentinel, the Accaris rules for DYN and regional
 * stock, IGNORIEREN, a mandant mismatch and storno arts on negative amounts. It then fills the
 * release: settlement number, formula recalculation, optional rescaling when the delivered amount
 * deviates from the target, factor, storno percentage, units and team split.
 * BerechneProvisionsfaktor resolves a factor from a plain number, a parsed formula with database
 * constants, or a fallback on the release, with NaN meaning failure.
 * BerechneFreigabebetragMitDirektprovision settles a hypothetical EAP release of 100 to scale the
 * amount, under the static _lock because StartProv calls CreateFreigabe from Parallel.ForEach.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using NORDEREN.DB;
using NORDEREN.Mathematik;
using NORDEREN.Sys;
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;

#endregion

namespace CaldeNex
{
    public abstract partial class ProvImporto
    {
        /// <summary>
        /// Shared by all instances; serialises the hypothetical settlement in
        /// BerechneFreigabebetragMitDirektprovision, which runs inside the parallel loops of
        /// StartProv.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Erzeugt eine Freigabe
        /// </summary>
        /// <param name="vertrag">Der zu verarbeitende Vertrag</param>
        /// <param name="Auftrag">Der Auftrag</param>
        /// <param name="Faelligkeit">Die Fälligkeit</param>
        /// <param name="Eingang">Der Betrag</param>
        /// <param name="Wertungssumme">Die Wertungssumme</param>
        /// <param name="Provisionsart">Die Provisionsart</param>
        /// <param name="StornierteID">Die ID der zu stornierenden Freigabe</param>
        /// <param name="Abrechnungsart">Die zu wählende Abrechnungsart bei Storno von Eingängen, wenn mehrere Abrechnungsarten für die Storno-Art verfügbar sind.</param>
        /// <param name="r">The DataRow</param>
        /// <returns></returns>
        private Freigabe CreateFreigabe(Vertrag vertrag, Int32 Auftrag, DateTime Faelligkeit, decimal Eingang, decimal? Wertungssumme, string Provisionsart, decimal StornierteID = -2, string Abrechnungsart = null, DataRow r = null)
        {
            //Prüfungen auf IGNORIEREN, FDLs, Regionalbestände etc
            if (StornierteID == -2)
            {
                // -2 is the parameter default and means no storno release is wanted: the row is
                // logged as a success and skipped before any other check. StartProv passes
                // decimal.MinValue for ordinary releases and, for stornos, the chosen release ID
                // when there is one.
                Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};Storno-Freigabe soll nicht erzeugt werden, daher erfolgt keine Freigabe.");
                return null;
            }

            // Accarisprüfung
            if (this.EigeneMandanten.Single(m => m.ID == vertrag.Mandant).Accaris)
            {
                // The Accaris rules apply only when the contract's mandant is flagged. The Single
                // lookup above throws if that mandant is not exactly once in EigeneMandanten, and
                // StartProv logs that as a failed release.
                if (Provisionsart.Equali("DYN", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Wertungssumme is nullable, so a missing value makes the comparison false and
                    // the threshold is passed. Example: DynAbWs 50,000 and a value of 30,000 for a
                    // customer not in DynAbWsAusnahmenKIDs gives no release; with DynAbWs left at
                    // 0 by KonfigLaden only negative values are stopped.
                    if (Wertungssumme < this.DynAbWs && !DynAbWsAusnahmenKIDs.Contains(vertrag.KundenID))
                    {
                        Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};DYN mit WS < {this.DynAbWs:#,##0.00} (und auch keine Ausnahme), daher keine Freigabe.");
                        return null;
                    }
                    // DYN also needs the first Abschlussvermittler to have status Aktiv, compared
                    // case-insensitively.
                    if (!vertrag.AV1Status.Equali("Aktiv", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};DYN, aber FDL {vertrag.AV1Name} nicht aktiv, daher keine Freigabe.");
                        return null;
                    }
                }

                // With Kundenbetreuer1 as regional stock nothing is released: SP and LAP are
                // logged as expected skips, every other art as an error.
                if (vertrag.KB1_IsRegionalbestand)
                {
                    if (Provisionsart.Equali("SP", StringComparison.InvariantCultureIgnoreCase) || Provisionsart.Equali("LAP", StringComparison.InvariantCultureIgnoreCase))
                        Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};Kundenbetreuer1 ist ein Regionalbestand, daher erfolgt keine {Provisionsart}-Freigabe.");
                    else
                        Fehler($"{vertrag.ID};{vertrag.Antragsnummer};;{vertrag.Policenummer};Kundenbetreuer1 ist ein Regionalbestand und es sollte eine {Provisionsart}-Freigabe erstellt werden, das ist nicht zulässig, daher erfolgt keine Freigabe.", r);
                    return null;
                }
            }

            // Exact, case-sensitive comparison, unlike the DYN checks above; PrepareProv and
            // StartProv use the same spelling.
            if (Provisionsart == "IGNORIEREN")
            {
                Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};Die Provisionsart soll ignoriert werden, daher erfolgt keine Freigabe.");
                return null;
            }

            // -1 means each contract keeps its own mandant; otherwise the selected import mandant
            // must equal the contract's mandant, and both mandant numbers are named in the error.
            if (this.FreigabeMandantenID != -1 && this.FreigabeMandantenID != vertrag.Mandant)
            {
                string Error = "Importmandant " + this._AlleMandanten.Find(delegate(Mandant m) { return m.ID == this.FreigabeMandantenID; }).Nummer + " und Vertragsmandant " + this._AlleMandanten.Find(delegate(Mandant m) { return m.ID == vertrag.Mandant; }).Nummer + " weichen voneinander ab";

                // These error lines read r["Netto"], so the row must be passed whenever such a
                // branch can run; both loops in StartProv pass it.
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};{Error}", r);
                return null;
            }

            // Applies to ordinary releases only. Contains is a substring test on the
            // space-separated list, so an art such as EAP passes, while a negative amount whose
            // art text is not found in the list is rejected.
            if (StornierteID == decimal.MinValue && Eingang < 0 && !"BP DYA DYK DYN EAP LFP LAP RAP SP".Contains(Provisionsart))
            {
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};Negative Freigaben dürfen keine Stornoprovisionsarten nutzen!", r);
                return null;
            }

            // Only a warning, raised when the import filters for application or contract status.
            // The substring test accepts Antrag, Vertrag and also an empty StatusGruppe.
            if (this.ImportVertragsstatus == VertraegeManager.VertragsstatusVerhalten.AntragVertrag && !"Antrag Vertrag".Contains(vertrag.StatusGruppe))
            {
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};WARNUNG: Der Vertrag hat den Status {vertrag.StatusGruppe}. Die Verarbeitung wird fortgesetzt.", r);
            }

            if (vertrag.AV2 == vertrag.KB1)
            {
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};WARNUNG: Abschlussvermittler2 und Kundenbetreuer1 sind gleich. Die Verarbeitung wird fortgesetzt.", r);
            }

            // Provisionsformeln is loaded once per instance and holds the formulas valid today.
            // The count must be exactly one, so both a missing and a duplicated formula produce
            // this warning.
            if (StornierteID == decimal.MinValue && this.Provisionsformeln.Select($"Mandanten = {vertrag.Mandant} AND Produkte = {vertrag.Produkt} AND provisionsart = '{Provisionsart}'").Count() != 1)
            {
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};WARNUNG: Für das Produkt ist keine Provionsformel hinterlegt. Die Verarbeitung wird fortgesetzt.", r);
            }

            // Abrechnung anlegen
            int nr = this.AbrNr == -1 ? this.NaechsteAbrechnungsnummer(vertrag.Mandant) : this.AbrNr;

            // The settlement number above comes from AbrNr, or, when AbrNr is -1, from
            // MAX(Nummer)+1 per mandant. Releases are saved only after all rows are processed, so
            // the releases of one mandant in a run share that number. The settlement-side contract
            // comes from the cache StartProv loaded for all import and storno rows.
            Alnolin.Abrechnung.Business.Vertrag vert = this.VertragsCacheAbrechnung?.Where(v => v.ID == vertrag.ID)?.FirstOrDefault();

            // Only stornos with a release ID reach this check, since ordinary releases carry
            // decimal.MinValue. A storno for which the Direktvertraege lookup by AV1, company,
            // application date, agency number and line group finds an entry is left for manual
            // processing.
            if (this.ErkennungDirektvertraege && StornierteID != decimal.MinValue)
            {
                var dv = vert.dm.Direktvertraege[vert.AV1, vert.Gesellschaft, false, vert.Antragsdatum, vert.Agenturnummer, vert.Spartengruppe];
                if (dv != null)
                {
                    Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};Es handelt sich um ein Storno mit Direktvertrag und muss manuell bearbeitet werden.", r);
                    return null;
                }
            }

            //Freigabeobjekt erstellen
            Freigabe f = new Freigabe
            {
                Provisionsart = Provisionsart,
                Faelligkeit = this.Geldeingangsdatum ?? Faelligkeit,
                VertragsID = vertrag.ID,
                Abrechnungsnummer = nr,
                Abrechnungsmandant = vertrag.Mandant,
                StornoID = StornierteID == decimal.MinValue ? null : StornierteID,
                Freigabedatum = DateTime.Now,
                Auftrag = Auftrag * -1,
            };
            f.SetzeVergleichsdatum(vert.Antragsdatum);
            // Storno arts skip ReCalc as well as the direct-contract and factor blocks below, so
            // for them the team amounts are split from Eingang itself.
            if (!f.IsStornoArt)
            {
                //Provisionsformel
                f.ReCalc(vert);
            }

            // DV-Berücksichtigung
            bool DV_erkannt = false;
            if (this.ErkennungDirektvertraege)
            {
                if (!f.IsStornoArt)
                {
                    // Example: Eingang 80 against a target of 100 deviates by 20. That is above
                    // the default 10 % allowance of 10, so the amount is treated as including a
                    // direct commission and rescaled.
                    DV_erkannt = IstAbweichungZuGross(Eingang, f.SollBetrag);
                    if (DV_erkannt)
                    {
                        Eingang = BerechneFreigabebetragMitDirektprovision(vertrag, Eingang);

                        // decimal.MinValue signals that the contract was not cached or no factor
                        // could be found; this message uses the overload without the row.
                        if (Eingang == decimal.MinValue)
                        {
                            Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};Es konnte kein Freigabebetrag inkl. Direktprovision ermittelt werden.");
                            return null;
                        }
                    }
                }
            }

            // Berechnung der Einheiten auf den Ist-Betrag (Eingang)
            decimal IstBetrag = Eingang;

            //Provisionsformel Faktor
            if (!f.IsStornoArt)
            {
                // ProvisionsFaktor -1 asks for the per-contract formula. Any other value is a
                // fixed factor for all rows, and the target amount is then set to the delivered
                // amount.
                if (this.ProvisionsFaktor == -1)
                {
                    // Provisionsformel
                    double dFaktor = BerechneProvisionsfaktor(vert, f);

                    if (double.IsNaN(dFaktor))
                    {
                        Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};Es konnte kein gültiger {f.Provisionsart}-Provisionsfaktor ermittelt werden. Sind die Formeln bzw. Werte korrekt?", r);
                        return null;
                    }

                    // Example: Eingang 200 and factor 0.8 give an IstBetrag of 160 for the team
                    // split, while the release keeps 200 as its own IstBetrag.
                    IstBetrag = Eingang * (decimal)dFaktor;
                }
                else
                {
                    IstBetrag = Eingang * this.ProvisionsFaktor;
                    f.SollBetrag = Eingang;
                }
            }

            // Stornoprozent
            decimal stornoProz = StornierteID > 0 ? this.GetStProz(StornierteID, IstBetrag) : -1;
            // GetStProz returns -100 × IstBetrag / original Istbetrag; e.g. -50 against 200 gives
            // 25. Without a positive StornierteID the value is -1, which stands for none and ends
            // up as null. Other values outside ±999 abort the release.
            if (stornoProz != -1 && (stornoProz < -999 || stornoProz > 999))
            {
                Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};Es sollte ein Stornoprozentsatz von {stornoProz:#,##0.0000}% vermerkt werden. Der maximale Prozentsatz ist 999%.", r);
                return null;
            }

            // Einheiten-Handling
            switch (this.Einheitenverarbeitung)
            {
                // Units are the factor-adjusted amount divided by the mandant's MaxProvProEH, with
                // 20 passed as Retrieve's fallback; e.g. 160 / 20 = 8. The import mandant is used
                // when one is set.
                case EinheitenModus.Faktor:
                    decimal fd = this.FreigabeMandantenID == -1 ? this.BestimmeProvFaktor(vertrag.Mandant) : this.BestimmeProvFaktor(this.FreigabeMandantenID);
                    f.Einheiten = IstBetrag / fd;
                    break;
                case EinheitenModus.Formel:
                    try
                    {
                        // ReCalcEinheiten fills Einheiten for the formula amount. A failure is
                        // only a warning, and the scaling below still runs on whatever Einheiten
                        // holds.
                        f.ReCalcEinheiten(vert);
                    }
                    catch (AbrechnungsException)
                    {
                        Fehler($"{vertrag.ID};{vertrag.Antragsnummer};{r["Netto"]};{vertrag.Policenummer};WARNUNG: Es konnten keine Einheiten berechnet werden. Die Verarbeitung wird fortgesetzt.", r);
                    }

                    // Scales formula units to the delivered amount: 10 units for an IstBetrag of
                    // 500 and Eingang 250 give 5. A non-positive IstBetrag yields 0 and avoids a
                    // division by zero.
                    f.Einheiten = f.IstBetrag > 0 ? Eingang * (f.Einheiten / f.IstBetrag) : 0m;
                    break;
                case EinheitenModus.Vertrag:
                    f.Einheiten = 0m;
                    // Arts whose text is contained in "SP LAP" keep 0 units; all others take the
                    // contract's units.
                    if (!"SP LAP".Contains(Provisionsart))
                    {
                        f.Einheiten = vertrag.Einheiten;
                    }

                    break;
            }

            // Example: IstBetrag 160 and VermProz 25 give Team1 120 and Team2 40. With Eingang 200
            // the Override is 200 − 160 = 40, the part removed by the factor.
            f.IstBetrag = Eingang;
            f.Team1Betrag = IstBetrag * (1 - (vertrag.VermProz / 100));
            f.Team2Betrag = IstBetrag - f.Team1Betrag;
            f.Override = f.IstBetrag - (f.Team1Betrag + f.Team2Betrag);
            f.Stornoprozente = stornoProz != -1 ? stornoProz : null;

            Erfolg($"{vertrag.ID};{vertrag.Antragsnummer};{vertrag.Policenummer};Erfolgreich importiert {(this.ErkennungDirektvertraege && DV_erkannt ? "(DV berücksichtigt)" : "")}");
            return f;
        }

        /// <summary>
        /// True when the delivered amount differs from the target by more than the given percent of
        /// the target. Example: 95 against 100 deviates by 5, within 10, so false. A target of 0
        /// flags any non-zero amount, and a negative target gives a negative allowance, so the
        /// result is then always true.
        /// </summary>
        internal static bool IstAbweichungZuGross(decimal GelieferteProvisionAusCsv, decimal Sollprovision, double ErlaubteAbweichungInProzent = 10d)
        {
            // Abweichung in Betrag berechnen
            decimal Abweichung = Math.Abs(GelieferteProvisionAusCsv - Sollprovision);
            decimal ErlaubterBetrag = Sollprovision * (decimal)ErlaubteAbweichungInProzent / 100;
            return Abweichung > ErlaubterBetrag;
        }

        internal static double BerechneProvisionsfaktor(Alnolin.Abrechnung.Business.Vertrag vertrag, Freigabe freigabe)
        {
            // NaN is the failure value throughout; CreateFreigabe and
            // BerechneFreigabebetragMitDirektprovision test for it.
            double dBerechneterFaktor = double.NaN;

            try
            {
                // The formula is chosen by mandant, product, art and the release's comparison
                // date. A missing entry or any later failure is caught below and leads to the
                // fallback.
                Provisionsformel fo = vertrag.dm.Formeln[vertrag.Mandant, vertrag.Produkt, freigabe.Provisionsart, freigabe.Vergleichsdatum];
                // EAPSP is true for a DYN formula; together with a Wertungssumme output it skips
                // the parser.
                bool EAPSP = fo.ProvisionsArt.Equali("DYN", StringComparison.InvariantCultureIgnoreCase);
                bool WertungsSumme = fo.Ausgang.Containsi("Wertungssumme");

                // A fixed point separator makes a factor text such as 0.85 parse the same under
                // any culture.
                NumberFormatInfo format = new NumberFormatInfo
                {
                    NumberDecimalSeparator = "."
                };

                // Faktor ist eine reine Zahl? dann direkt zurückgeben
                if (decimal.TryParse(fo.Faktor, NumberStyles.Number, format, out decimal faktor))
                {
                    return (double)faktor;
                }

                // die Formel wird nur berechnet, wenn es keine DYN-Provisionsart mit Wertungssumme im Ausgang ist
                if (!EAPSP || !WertungsSumme)
                {
                    using (DbConnection con = ConnectionManager.GetConnection())
                    {
                        // The constants depend on the contract and the release. Names and values
                        // come from the same dictionary, so their list positions line up.
                        Dictionary<string, string> Konstanten = Helper.ErmittleKonstanten(con, vertrag.ID, freigabe);

                        //Formelparser
                        Formelparser f = new Formelparser(fo.Faktor);

                        f.KonstantenWerte = Konstanten.Values.ToList();
                        f.KonstantenNamen = Konstanten.Keys.ToList();

                        Knoten k = f.BaueBaum();

                        dBerechneterFaktor = f.Berechne(k, 1);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, from lookup, database or parser, becomes NaN so that the fallback
                // below gets its turn.
                dBerechneterFaktor = double.NaN;
            }

            if (double.IsNaN(dBerechneterFaktor))
            {
                try
                {
                    // Fallback for the skipped DYN case and every failure above; if it throws too,
                    // NaN reaches the caller.
                    dBerechneterFaktor = freigabe.AusgabeFaktorF(vertrag);
                }
                catch (Exception)
                {
                    dBerechneterFaktor = double.NaN;
                }
            }

            return dBerechneterFaktor;
        }

        /// <summary>
        /// Ermittelt den Freigabebetrag inkl. Direktprovision
        /// </summary>
        /// <param name="v"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        private decimal BerechneFreigabebetragMitDirektprovision(Vertrag v, decimal a)
        {
            // Returns decimal.MinValue when the contract is not in the cache; two cache entries
            // with the same ID would make SingleOrDefault throw.
            Alnolin.Abrechnung.Business.Vertrag abrechnungsvertrag = this.VertragsCacheAbrechnung.Where(v1 => v1.ID == v.ID).SingleOrDefault();

            if (abrechnungsvertrag != null)
            {
                // A hypothetical EAP release dated now, used only to run a settlement and never
                // saved.
                Freigabe f = new Freigabe
                {
                    Abrechnungsdatum = DateTime.Now,
                    Vergleichsdatum = DateTime.Now,
                    Provisionsart = "EAP",
                    Abrechnungsmandant = v.Mandant,
                    VertragsID = v.ID
                };

                // Provisionsformel
                decimal faktor = this.ProvisionsFaktor;

                if (faktor == -1)
                {
                    double dBerechneterFaktor = BerechneProvisionsfaktor(abrechnungsvertrag, f);

                    if (double.IsNaN(dBerechneterFaktor))
                    {
                        return decimal.MinValue;
                    }

                    faktor = (decimal)dBerechneterFaktor;
                }

                // Reference amount 100: with factor 0.8 the split below is made from 80, the same
                // way CreateFreigabe splits.
                decimal sollBetrag = 100.00m;
                decimal IstBetrag = sollBetrag * faktor;

                f.SollBetrag = f.IstBetrag = sollBetrag;
                f.Team1Betrag = IstBetrag * (1 - (v.VermProz / 100));
                f.Team2Betrag = IstBetrag - f.Team1Betrag;
                f.Override = f.IstBetrag - (f.Team1Betrag + f.Team2Betrag);

                decimal FreigabegeldRaw;
                lock (_lock)
                {
                    // Settles the hypothetical release and sums the gross commissions of all
                    // outputs, which include any direct commission. The result is 100 × a / total;
                    // e.g. a 80 and a total of 125 give 64. A total of 0 throws, which StartProv
                    // logs for the row.
                    VertragsAbrechnung Abrechnung = abrechnungsvertrag.Abrechnen(f, null, this.Username);
                    decimal Gesamtbrutto = Abrechnung.Ausgaenge.Sum(x => x.Bruttoprovision);

                    FreigabegeldRaw = sollBetrag * a / Gesamtbrutto;
                }
                return FreigabegeldRaw;
            }
            return decimal.MinValue;
        }
    }
}
