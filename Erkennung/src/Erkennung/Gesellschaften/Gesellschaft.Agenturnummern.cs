using System;

using Erkennung.Base;

namespace Erkennung.Gesellschaften
{
#if GESELLSCHAFT_2
    // Out of the build: Gesellschaft.cs holds the same members in their fuller form (cleaning
    // constructor, Skaliere, null-safe ErkenneI); this part adds AgenturnummernMatch.
    [GewichtsvektorAttribut(typeof(Gesellschaftsgewichte))]
#endif
    public partial class Gesellschaft : Erkennung.Base.Query
    {
#if GESELLSCHAFT_2
        /// <summary>
        /// Standardkonstruktor.
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Bafin"></param>
        /// <param name="Agenturnummern"></param>
        public Gesellschaft(string Name, string Bafin, string[] Agenturnummern)
        {
            this.Name = Name;
            this.Bafin = Bafin;
            this.Agenturnummern = Agenturnummern;
        }

        #region Properties
        public string Name { get; set; } = null;
        public string Bafin { get; set; } = null;
        public string[] Agenturnummern { get; set; } = null;

        #endregion Properties

        public override string ToString()
        {
            return $"{this.Name}, Bafin {(null != this.Bafin ? this.Bafin : "(unbekannt)")}";
        }

        /// <summary>
        /// Das Gewicht des Namens ist mit 100% wichtigste Bestandteil der Query.
        /// </summary>
        /// <param name="q">Die zu vergleichende Query.</param>
        /// <returns>Das neue Gewichtsobjekt.</returns>
        protected override Gewichtsvektor ErkenneI(Erkennung.Base.Query q)
        {
            // Throws InvalidCastException when q is not a Gesellschaft.
            Gesellschaft g = (Gesellschaft)q;

            // The name uses LCS matching, the register number uses edit distance, and agency
            // numbers use set overlap.
            return new Gesellschaftsgewichte
                {
                    Agenturnummern = AgenturnummernMatch(this.Agenturnummern, g.Agenturnummern),
                    Bafin = MatchByDld(this.Bafin, g.Bafin),
                    Name = MatchByLcs(this.Name, g.Name),
                };
        }


        /// <summary>
        /// Homogenisierung und Bereinigung.
        /// </summary>
        public override void Skaliere(IGewichte g) { }
#endif
        protected static float AgenturnummernMatch(string[] eigene, string[] andere)
        {
            // Missing agency numbers on either side give 0.0; the check is symmetric.
            if (null == eigene)
                return ZONK;
            if (andere == null)
                return ZONK;

            float match = ZONK;
            // An empty own array gives infinity here. The loops below then add nothing, so the
            // result is 0.0 minus no malus.
            float pro = 1.0f / eigene.Length;

            foreach (var a in andere)
            {
                foreach (var s in eigene)
                {
                    // Any single shared number already counts as a full match, so the partial
                    // score below is only reached when the lists have nothing in common.
                    match = (a == s) ? VOLLER_MATCH : match;
                }
            }

            if (match == VOLLER_MATCH)
                return VOLLER_MATCH;

            int gegenprobeFehlt = 0;

            foreach (var a in eigene)
            {
                if (Array.Exists(andere, _ => _ == a))
                {
                    match += pro;
                }
                else
                {
                    gegenprobeFehlt += 1;
                }
            }

            // When nothing is shared, match stays at 0.0, so the result is minus the malus for
            // every own number that is missing. Example: 3 numbers give -0.20.
            return match - Malus(gegenprobeFehlt);
        }

    }
}
