/*
 * Compares contracts field by field and scores how closely two records agree. The class supplies
 * the per-field scores, the nested Vertragsgewichte supplies weights that favour the policy number
 * at 0.68, and Erklaere narrates the whole procedure. The steps run in a fixed order: both
 * contracts call Skaliere on one weight vector, Normiere rescales what remains, Erkennbar decides
 * whether enough weight is left, and only then does Gewichte combine the field scores. Company and
 * policyholder are compared through their own Query types.
 */
using System;
using System.Linq;
using System.Text;
using Erkennung.Personen;
using Erkennung.Gesellschaften;
using NORDEREN.Sys;
using Erkennung.Base;

namespace Erkennung.Vertraege
{
    [GewichtsvektorAttribut(typeof(Vertragsgewichte))]
    [System.Runtime.Serialization.KnownType(typeof(VpVertrag))]
    public class Vertrag : Query
    {
        #region Felder

        public string Policenummer { get; set; }
        public Gesellschaft Gesellschaft { get; set; }
        public decimal? Mandant { get; set; }
        public string Sparte { get; set; }
        public string Gruppe { get; set; }
        public Person VN { get; set; }

        /// <summary>
        /// Hidden from the debugger's variable view; Beginn reads and writes it directly.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        DateTime? m = null;
        public DateTime? Beginn { get { return m; } set { m = value; } }

        public decimal? ID { get; set; }
        #endregion
        #region Konstruktoren
        public Vertrag() { }
        /// <summary>
        /// Text fields pass through Bereinigen; the company, the person, the date and the numeric
        /// values are stored as given.
        /// </summary>
        public Vertrag(string Policenummer, Gesellschaft Gesellschaft, decimal? Mandant, string Sparte, string Gruppe, Person VN, DateTime? Beginn, decimal? ID)
        {
            this.Policenummer = Bereinigen(Policenummer);
            this.Gesellschaft = Gesellschaft;
            this.Mandant = Mandant;
            this.Sparte = Bereinigen(Sparte);
            this.Gruppe = Bereinigen(Gruppe);
            this.VN = VN;
            this.Beginn = Beginn;
            this.ID = ID;
        }
        #endregion

        #region Abstracts und Virtuals





        /// <summary>
        /// Throws unless g is a Vertragsgewichte, which VpVertragsgewichte also is. Each missing
        /// field zeroes its weight. Beginn is also zeroed when it lies more than 50 years before
        /// today or more than 500 years after now, so such start dates drop out like missing ones.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            var gew = g as Vertragsgewichte;
            if (gew == null)
                throw new InvalidOperationException("Verträge können nur Vertragsgewichte skalieren.");
            if (String.IsNullOrEmpty(this.Policenummer))
                gew.Policenummer = 0f;
            if (this.Gesellschaft == null)
                gew.Gesellschaft = 0f;
            if (this.Mandant == null)
                gew.Mandant = 0f;
            if (String.IsNullOrEmpty(this.Sparte))
                gew.Sparte = 0f;
            if (String.IsNullOrEmpty(this.Gruppe))
                gew.Gruppe = 0f;
            if (this.VN == null)
                gew.VN = 0f;
            if (this.Beginn == null || this.Beginn < DateTime.Today.AddYears(-50) || this.Beginn > DateTime.Now.AddYears(500))
                gew.Beginn = 0f;
        }

        /// <summary>
        /// Sparte and Gruppe are full only when this side is non-null and both are equal ignoring
        /// case. Beginn must match to the tick, so the same day with different times scores ZONK.
        /// Mandant uses decimal equality, so 5 and 5.00 match, and a null on either side scores
        /// ZONK.
        /// </summary>
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            var v = q as Vertrag;
            if (v == null)
                throw new InvalidOperationException("Verträge können nur andere Verträge erkennen!");
            var i = new Vertragsgewichte()
            {
                Policenummer = ErkennePolicennummer(v.Policenummer),
                Sparte = Sparte != null && Sparte.Equals(v.Sparte, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK,
                Gruppe = Gruppe != null && Gruppe.Equals(v.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK,
                Beginn = Beginn != null && v.Beginn != null && Beginn.Value.Ticks == v.Beginn.Value.Ticks ? VOLLER_MATCH : ZONK,
                Mandant = Mandant != null && Mandant.Equals(v.Mandant) ? VOLLER_MATCH : ZONK,
                VN = ErkenneVN(v.VN),
                Gesellschaft = ErkenneGes(v.Gesellschaft)
            };
            return i;
        }
        #endregion
        /// <summary>
        /// Both sides must have a company; the comparison itself is delegated to Erkenne with the
        /// two Gesellschaft objects.
        /// </summary>
        protected float ErkenneGes(Gesellschaft g)
        {
            if (g == null || this.Gesellschaft == null)
                return ZONK;
            return Erkenne(Gesellschaft, g);
        }
        protected float ErkenneVN(Person p)
        {
            if (this.VN == null || p == null)
                return ZONK;
            return Erkenne(VN, p);
        }
        /// <summary>
        /// MatchByLcs comes first. A full result, or a shorter number under 8 characters, returns
        /// it unchanged; for two numbers of at least 8 characters the better of it and MatchByDld
        /// is taken. Example: 1234567 against anything is scored by LCS only, while two
        /// 10-character numbers also get the MatchByDld score.
        /// </summary>
        protected float ErkennePolicennummer(string AnderePNr)
        {
            if (string.IsNullOrEmpty(this.Policenummer) || string.IsNullOrEmpty(AnderePNr))
                return ZONK;
            var erg = MatchByLcs(Policenummer, AnderePNr);
            if (erg == VOLLER_MATCH || Math.Min(Policenummer.Length, AnderePNr.Length) < 8)
                return erg;
            erg = Math.Max(erg, MatchByDld(Policenummer, AnderePNr));
            return erg;

        }
        /// <summary>
        /// A missing company, Sparte or VN prints as *, a missing Mandant as -1, and a missing
        /// Beginn as empty text, since string.Format renders null arguments that way.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} bei {1} über {2} für {3} von {4} ab {5:dd.MM.yy}"
                , Policenummer, Gesellschaft?.Name ?? "*", Mandant ?? -1, Sparte ?? "*", VN?.ToString() ?? "*", Beginn);
        }

        /// <summary>
        /// The defaults add up to 1.00 on paper: policy number 0.68, VN 0.13, Mandant 0.06, company
        /// 0.05, Gruppe 0.04, Sparte 0.03 and Beginn 0.01.
        /// </summary>
        protected class Vertragsgewichte : Gewichtsvektor
        {

            #region Eigenschaften
            /// <summary>
            /// Einen Operator, der Policenummern de fakto abgleicht.
            /// 0,68
            /// </summary>
            public float Policenummer { get; set; } = 0.68f;
            /// <summary>
            /// Die Gesellschaft 0,05
            /// </summary>
            public float Gesellschaft { get; set; } = 0.05f;
            /// <summary>
            /// Der Mandant 0,06
            /// </summary>
            public float Mandant { get; set; } = 0.06f;
            /// <summary>
            /// Die Sparte 0,03
            /// </summary>
            public float Sparte { get; set; } = 0.03f;
            /// <summary>
            /// Die Gruppe 0,04
            /// </summary>
            public float Gruppe { get; set; } = 0.04f;
            /// <summary>
            /// Der gesuchte Versicherungsnehmer 0,13
            /// </summary>
            public float VN { get; set; } = 0.13f;
            /// <summary>
            /// Das Beginndatum des Vertrags 0,01
            /// </summary>

            public float Beginn { get; set; } = 0.01f;



            #endregion
            #region Konstruktoren
            /// <summary>
            /// 0.35 is the minimum that the Erklaere message calls the minimale Restgewicht.
            /// </summary>
            public Vertragsgewichte() { MinimalesRestgewicht = 0.35f; }
            #endregion
            #region Virtuals
            /// <summary>
            /// Example: without a policy number, wert = 0.32, Restgewicht is multiplied by 0.32,
            /// and VN becomes 0.13 / 0.32 ≈ 0.41, so the remaining fields carry the whole weight.
            /// </summary>
            public override void Normiere()
            {
                var wert = Policenummer + Gesellschaft + Mandant + Sparte +
                    Gruppe + VN + Beginn;
                if (wert == 1f)
                    return; // Summe ist schon 1.
                this.Restgewicht *= wert;
                if (wert == 0f)
                    return; // Summe ist 0. Hier ist die Division nicht definiert.
                this.Policenummer /= wert;
                this.Gesellschaft /= wert;
                this.Mandant /= wert;
                this.Sparte /= wert;
                this.Gruppe /= wert;
                this.VN /= wert;
                this.Beginn /= wert;
            }
            /// <summary>
            /// Dot product of weights and field results; unlike the company weights, no single full
            /// match short-circuits it.
            /// </summary>
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                var Erkennung = Vergleichsergebnis as Vertragsgewichte;
                return Policenummer * Erkennung.Policenummer
                    + Gesellschaft * Erkennung.Gesellschaft
                    + Mandant * Erkennung.Mandant
                    + Sparte * Erkennung.Sparte
                    + Gruppe * Erkennung.Gruppe
                    + VN * Erkennung.VN
                    + Beginn * Erkennung.Beginn;

            }
            public override string ToString()
            {
                return String.Format(@"P={0:#,##0.00}, G={1:#,##0.00}, M={2:#,##0.00}" +
                    @", S={3:#,##0.00}, Gr={4:#,##0.00}, VN={5:#,##0.00}, B={6:#,##0.00}.", Policenummer, Gesellschaft, Mandant, Sparte,
                    Gruppe, VN, Beginn);
            }
            #endregion
        }
        #region Erklärungen

        /// <summary>
        /// Virtual so that VpVertrag can add the VP field. Throws for non-contracts, while the same
        /// object yields a fixed text.
        /// </summary>
        public virtual string Erklaere(IQuery other)
        {
            if (this == other)
                return "Identische Objekte";
            var anderer = other as Vertrag;
            if (anderer == null)
                throw new InvalidOperationException("Verträge können nur Verträge erkennen!");
            var text = new StringBuilder();
            var gewichte = new Vertragsgewichte();
            text.AppendLine($"Gewichte anfangs:           {gewichte}");

            // Skaliere must run on both contracts before Normiere, or a field missing only on the
            // other side would keep its weight.
            this.Skaliere(gewichte);
            text.AppendLine($"Gewichte skaliert mit this: {gewichte}");
            anderer.Skaliere(gewichte);
            text.AppendLine($"Gewichte skaliert mit QBE:  {gewichte}");
            gewichte.Normiere();
            text.AppendLine($"Gewichte normiert:          {gewichte}");
            // Stops here with 0 when too little weight is left after scaling and normalising.
            if (!gewichte.Erkennbar)
            {
                text.AppendLine($"{gewichte.Restgewicht} ist kleiner als das minimale Restgewicht => Ergebnis 0.");
                return text.ToString();
            }

            // These mirror the rules in ErkenneI one for one; keep both in step when changing a
            // rule.
            var erkennungen = new Vertragsgewichte()
            {
                Policenummer = ErkennePolicennummer(anderer.Policenummer),
                Sparte = this.Sparte != null && this.Sparte.Equals(anderer.Sparte, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK,
                Gruppe = this.Gruppe != null && this.Gruppe.Equals(anderer.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK,
                Beginn = (this.Beginn != null && anderer.Beginn != null && this.Beginn.Value.Ticks.Equals(anderer.Beginn.Value.Ticks)) ? VOLLER_MATCH : ZONK,
                Mandant = (this.Mandant != null && this.Mandant.Equals(anderer.Mandant)) ? VOLLER_MATCH : ZONK,
                VN = ErkenneVN(anderer.VN),
                Gesellschaft = ErkenneGes(anderer.Gesellschaft)
            };
            // The weighted sum is computed here for the text, next to the two Distance values,
            // plain and with true, so the three can be compared.
            var erkennungGesamt = gewichte.Gewichte(erkennungen);
            var neu = Distance(anderer);
            var normiert = Distance(anderer, true);

            text.AppendLine($"Erkennung der Policennummer = {erkennungen.Policenummer:#,##0.00}");
            text.AppendLine($"Erkennung der Sparte = {erkennungen.Sparte:#,##0.00}");
            text.AppendLine($"Erkennung der Gruppe = {erkennungen.Gruppe:#,##0.00}");
            text.AppendLine($"Erkennung des Beginns = {erkennungen.Beginn:#,##0.00}");
            text.AppendLine($"Erkennung des Mandanten = {erkennungen.Mandant:#,##0.00}");
            text.AppendLine($"Erkennung des VN = {erkennungen.VN:#,##0.00}");
            text.AppendLine($"Erkennung der Gesellschaft = {erkennungen.Gesellschaft:#,##0.00}");
            text.AppendLine($"Gewichtete Summe der normierten Erkennungen = {erkennungGesamt:#,##0.00}");
            text.AppendLine($"Neue Distanz = {neu:#,##0.00}");
            text.AppendLine($"Normierte Distanz = {normiert:#,##0.00}");
            return text.ToString();
        }

        #endregion




    }
}
