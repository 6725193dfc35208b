/*
 * Compares a record of name, Bafin key and agency numbers with another such record. ErkenneI
 * scores each field on its own, and the nested Gesellschaftsgewichte turns those scores into one
 * value. Before scoring, Skaliere zeroes the weight of each field this object lacks. Normiere then
 * rescales the remaining weights to a sum of one and multiplies Restgewicht by their former sum,
 * and Gewichte forms the result. A full match on Bafin or on an agency number decides the result
 * outright, without regard to the weights.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Erkennung.Base;


namespace Erkennung.Gesellschaften
{
    [DebuggerDisplay("{ToString()}")]
    [XmlInclude(typeof(LGesellschaft))]
    [XmlInclude(typeof(SGesellschaft))]
    [KnownType(typeof(LGesellschaft))]
    [GewichtsvektorAttribut(typeof(Gesellschaftsgewichte))]
    public abstract partial class Gesellschaft : Query
    {

        /// <summary>
        /// For the serializers, which set the properties as they were sent.
        /// </summary>
        protected Gesellschaft() { }
        /// <summary>
        /// Bereinigen is applied to every input. Agency numbers that come back null or empty are
        /// dropped, so an array of only blank numbers becomes empty, while a null array stays null.
        /// </summary>
        protected Gesellschaft(string Name, string Bafin, string[] Agenturnummern)
        {
            this.Name = Bereinigen(Name);
            this.Bafin = Bereinigen(Bafin);
            this.Agenturnummern = Agenturnummern?.Select(a => Bereinigen(a)).Where(a => !String.IsNullOrEmpty(a)).ToArray();
        }
        public string Name { get; set; }
        public string Bafin { get; set; }
        public string[] Agenturnummern { get; set; }

        /// <summary>
        /// Builds text such as "N, Bafin (unbekannt), 3 A-Nr." for a null Bafin and three numbers.
        /// An empty or blank Bafin is shown in quotes, one number reads "eine", and a null or empty
        /// array reads "(keine)".
        /// </summary>
        public override string ToString()
        {
            string erg = Name;
            string bafins = Bafin ?? "(unbekannt)";
            if (String.IsNullOrWhiteSpace(bafins))
                bafins = "'" + Bafin + "'";
            string agent = "(keine)";
            if (Agenturnummern != null)
            {
                if (Agenturnummern.Length == 1)
                    agent = "eine";
                if (Agenturnummern.Length > 1)
                    agent = Agenturnummern.Length.ToString();
            }
            erg += $", Bafin {bafins}, {agent} A-Nr.";
            return erg;
        }

        /// <summary>
        /// Throws for any query that is not a company. Bafin is full only when this side is
        /// non-null and both keys are equal ignoring case. Agency numbers are full when both sides
        /// have at least one and they share any number ignoring case. The name uses MatchByDld, and
        /// every other case gets ZONK.
        /// </summary>
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            var ges = q as Gesellschaft;
            if (ges == null)
                throw new InvalidOperationException("Gesellschaften können nur andere Gesellschaften erkennen.");
            var r = new Gesellschaftsgewichte()
            {
                Bafin = (Bafin != null && Bafin.Equals(ges.Bafin, StringComparison.InvariantCultureIgnoreCase)) ? VOLLER_MATCH : ZONK,
                Agenturnummern =
                (Agenturnummern != null && Agenturnummern.Length != 0 &&
                ges.Agenturnummern != null && ges.Agenturnummern.Length != 0
                && Agenturnummern.Intersect(ges.Agenturnummern, StringComparer.InvariantCultureIgnoreCase).Any())
                ? VOLLER_MATCH : ZONK,
                Name = MatchByDld(Name, ges.Name)
            };
            return r;
        }


        /// <summary>
        /// Bafin loses its weight only when null, so an empty string keeps it; the name and the
        /// agency numbers lose theirs when null or empty.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            var gg = g as Gesellschaftsgewichte;
            if (gg == null)
                throw new InvalidOperationException("Gesellschaften können nur Gesellschaftsgewichte skalieren.");
            if (String.IsNullOrEmpty(this.Name))
                gg.Name = 0f;
            if (this.Bafin == null)
                gg.Bafin = 0;
            if (Agenturnummern == null || Agenturnummern.Length == 0)
                gg.Agenturnummern = 0;
        }

        /// <summary>
        /// Implementiert die gesellschaftsspezifischen Gewichte.
        /// </summary>
        public class Gesellschaftsgewichte : Gewichtsvektor
        {
            #region Eigenschaften
            /// <summary>
            /// Das Gewicht des Namens 0,2.
            /// </summary>
            public float Name { get; set; } = 0.2f;
            /// <summary>
            /// Das Gewicht der BafinId 0,5.
            /// </summary>
            public float Bafin { get; set; } = 0.5f;
            /// <summary>
            /// Das Gewicht der Agenturnummern 0,3.
            /// </summary>
            public float Agenturnummern { get; set; } = 0.3f;
            #endregion
            #region Konstruktoren
            /// <summary>
            /// The minimum here is 0.2, lower than the 0.35 the contract weights use.
            /// </summary>
            public Gesellschaftsgewichte() { MinimalesRestgewicht = 0.2f; }
            #endregion
            #region Virtuals
            /// <summary>
            /// Example: with Bafin zeroed, wert = 0.2 + 0.3 = 0.5, Restgewicht is halved, and Name
            /// and Agenturnummern become 0.4 and 0.6. When wert is 0, only Restgewicht changes (to
            /// 0) and the division is skipped.
            /// </summary>
            public override void Normiere()
            {
                var wert = Name + Bafin + Agenturnummern;
                if (wert == 1f)
                    return;
                this.Restgewicht *= wert;
                if (wert == 0)
                    return;
                this.Name /= wert;
                this.Bafin /= wert;
                this.Agenturnummern /= wert;
            }
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                var er = Vergleichsergebnis as Gesellschaftsgewichte;
                // A full Bafin or agency-number result returns VOLLER_MATCH at once, whatever the
                // weights or the name score; only otherwise is the weighted sum formed.
                bool ja = er.Bafin == VOLLER_MATCH || er.Agenturnummern == VOLLER_MATCH;
                if (ja)
                    return VOLLER_MATCH;
                return this.Name * er.Name
                    + this.Bafin * er.Bafin
                    + this.Agenturnummern * er.Agenturnummern;
            }
            public override string ToString()
            {
                return string.Format("N={0:#,##0.00}, B={1:#,##0.00}, A={2:#,##0.00}", Name, Bafin, Agenturnummern);
            }

            #endregion

        }

    }
}
