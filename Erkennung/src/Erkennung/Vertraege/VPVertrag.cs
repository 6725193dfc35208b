/*
 * Extends the contract comparison with a second person, VP, next to the VN. The derived weight
 * vector adds a VP weight of 0.13 on top of the contract weights, so its defaults add up to 1.13
 * and Normiere rescales them unless scaling changes the sum. ErkenneI reuses the base results and
 * adds the VP score, and Skaliere chains to the base before zeroing the VP weight. Erklaere
 * repeats the scale, normalise, score and weight sequence as readable text.
 */
using System;
using System.Text;
using Erkennung.Base;

namespace Erkennung.Vertraege
{
    [GewichtsvektorAttribut(typeof(VpVertragsgewichte))]
    public class VpVertrag : Vertrag


    {

        #region Eigenschaften
        public Personen.Person VP { get; set; }
        #endregion



        /// <summary>
        /// The base call throws unless g is a Vertragsgewichte. A plain Vertragsgewichte passes
        /// that check but gets no VP adjustment, because the cast below yields null.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            base.Skaliere(g);
            var gew = g as VpVertragsgewichte;
            if (gew != null)
            {
                if (this.VP == null)
                    gew.VP = 0f;
            }
        }

        /// <summary>
        /// base.ErkenneI throws for non-contracts and yields a Vertragsgewichte. Its seven results
        /// are copied into a VpVertragsgewichte, and the VP result is set only when q is itself a
        /// VpVertrag.
        /// </summary>
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            var ve = base.ErkenneI(q);
            var i = new VpVertragsgewichte(ve as Vertragsgewichte);
            var v = q as VpVertrag;
            if (v != null)
            {
                i.VP = ErkenneVP(v.VP);
            }
            return i;
        }
        /// <summary>
        /// Both persons are required, otherwise the result is ZONK; the comparison itself is
        /// delegated to Erkenne with the two Person objects.
        /// </summary>
        protected float ErkenneVP(Personen.Person p)
        {
            if (this.VP == null || p == null)
                return ZONK;
            return Erkenne(VP, p);
        }

        /// <summary>
        /// The base constructor applies Bereinigen to the text fields; VP is stored as given.
        /// </summary>
        public VpVertrag(string Policenummer, Gesellschaften.Gesellschaft Gesellschaft, decimal? Mandant, string Sparte, string Gruppe, Personen.Person VN, DateTime? Beginn, decimal? ID, Personen.Person VP)
            : base(Policenummer, Gesellschaft, Mandant, Sparte, Gruppe, VN, Beginn, ID)
        {
            this.VP = VP;
        }

        public VpVertrag()
        {
        }


        /// <summary>
        /// A plain Vertrag on the other side falls back to the base explanation.
        /// </summary>
        public override string Erklaere(IQuery other)
        {
            // The same object needs no scoring.
            if (this == other)
                return "Identische Objekte";
            var va = other as VpVertrag;
            if (va == null)
                return base.Erklaere(other);
            var s = new StringBuilder();
            var gewichte = new VpVertragsgewichte();
            s.AppendLine("Gewichte anfangs:           " + gewichte.ToString());

            // Scaling with both sides zeroes every weight whose field is missing on either
            // contract, before Normiere rescales what is left.
            Skaliere(gewichte);
            s.AppendLine("Gewichte skaliert mit this: " + gewichte.ToString());
            va.Skaliere(gewichte);
            s.AppendLine("Gewichte skaliert mit QBE:  " + gewichte.ToString());
            gewichte.Normiere();
            s.AppendLine("Gewichte normiert:          " + gewichte.ToString());
            if (!gewichte.Erkennbar)
            {
                // The 0,35 in the message matches the MinimalesRestgewicht set by the
                // VpVertragsgewichte constructor.
                s.AppendLine("Restgewicht ist kleiner als 0,35 => Ergebnis 0.");
                return s.ToString();
            }

            // Each result is computed inline with the same rules as ErkenneI. A change to a
            // matching rule has to be made in both places, or this text will no longer agree with
            // the score.
            var erkennungen = new VpVertragsgewichte();
            erkennungen.Policenummer = ErkennePolicennummer(va.Policenummer);
            s.AppendLine($"Erkennung der Policennummer = {erkennungen.Policenummer:#,##0.00}");
            erkennungen.Sparte = this.Sparte != null && this.Sparte.Equals(va.Sparte, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK;
            s.AppendLine($"Erkennung der Sparte = {erkennungen.Sparte:#,##0.00} ");

            erkennungen.Gruppe = this.Gruppe != null && this.Gruppe.Equals(va.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? VOLLER_MATCH : ZONK;
            s.AppendLine($"Erkennung der Gruppe = {erkennungen.Gruppe:#,##0.00} ");

            if (this.Beginn != null && va.Beginn != null && this.Beginn.Value.Ticks.Equals(va.Beginn.Value.Ticks))
                erkennungen.Beginn = VOLLER_MATCH;
            else
                erkennungen.Beginn = ZONK;
            s.AppendLine($"Erkennung des Beginns = {erkennungen.Beginn:#,##0.00} ");

            if (this.Mandant != null && this.Mandant.Equals(va.Mandant))
                erkennungen.Mandant = VOLLER_MATCH;
            else
                erkennungen.Mandant = ZONK;
            s.AppendLine($"Erkennung des Mandanten = {erkennungen.Mandant:#,##0.00} ");

            erkennungen.VN = ErkenneVN(va.VN);
            s.AppendLine($"Erkennung des VN = {erkennungen.VN:#,##0.00} ");

            erkennungen.VP = ErkenneVP(va.VP);
            s.AppendLine($"Erkennung der VP = {erkennungen.VP:#,##0.00} ");

            erkennungen.Gesellschaft = ErkenneGes(va.Gesellschaft);
            s.AppendLine($"Erkennung der Gesellschaft = {erkennungen.Gesellschaft:#,##0.00} ");

            // gewichte holds the normalised weights and erkennungen the field results, so erg is
            // their weighted sum. Distance is then taken twice, plain and with true, so the three
            // values can be compared.
            var erg = gewichte.Gewichte(erkennungen);
            var fd = Distance(va);
            var nd = Distance(va, true);
            s.AppendLine($"Gewichtete Summe der normierten Erkennungen = {erg:#,##0.00}");
            s.AppendLine($"Neue Distanz = {fd:#,##0.00}");
            s.AppendLine($"Normierte Distanz = {nd:#,##0.00}");



            return s.ToString();
        }

        /// <summary>
        /// Adds the VP weight to the contract weights; as a protected nested type it is reachable
        /// only from VpVertrag and its subclasses.
        /// </summary>
        protected class VpVertragsgewichte : Vertragsgewichte
        {

            /// <summary>
            /// The chained this() sets MinimalesRestgewicht. The seven base results are copied,
            /// while VP is not copied and keeps its initial 0.13 until set.
            /// </summary>
            public VpVertragsgewichte(Vertragsgewichte erk) : this()
            {

                this.Policenummer = erk.Policenummer;
                this.Gesellschaft = erk.Gesellschaft;
                this.Mandant = erk.Mandant;
                this.Sparte = erk.Sparte;
                this.Gruppe = erk.Gruppe;
                this.VN = erk.VN;
                this.Beginn = erk.Beginn;
            }
            /// <summary>
            /// Die gesuchte versicherte Person 0,13
            /// </summary>
            public float VP { get; set; } = 0.13f;
            #region Konstruktoren
            public VpVertragsgewichte() { MinimalesRestgewicht = 0.35f; }
            #endregion
            #region Virtuals
            /// <summary>
            /// Example: with every field present, wert = 1.13, Restgewicht grows by that factor and
            /// Policenummer drops to 0.68 / 1.13 ≈ 0.60.
            /// </summary>
            public override void Normiere()
            {
                var wert = Policenummer + Gesellschaft + Mandant + Sparte + Gruppe + VN + Beginn + VP;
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
                this.VP /= wert;

            }
            /// <summary>
            /// Weighted sum over all eight fields, the VP result included.
            /// </summary>
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                var Erkennung = Vergleichsergebnis as VpVertragsgewichte;
                return Policenummer * Erkennung.Policenummer
                    + Gesellschaft * Erkennung.Gesellschaft
                    + Mandant * Erkennung.Mandant
                    + Sparte * Erkennung.Sparte
                    + Gruppe * Erkennung.Gruppe
                    + VN * Erkennung.VN
                    + Beginn * Erkennung.Beginn
                    + VP * Erkennung.VP;

            }
            public override string ToString()
            {
                return String.Format(@"P={0:#,##0.00}, G={1:#,##0.00}, M={2:#,##0.00}" +
                    @", S={3:#,##0.00}, Gr={4:#,##0.00}, VN={5:#,##0.00}, B={6:#,##0.00}, VP={7:#,##0.00}", Policenummer, Gesellschaft,
                    Mandant, Sparte, Gruppe, VN, Beginn, VP);
            }
            #endregion
        }
    }
}
