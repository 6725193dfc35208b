using System;
using System.Linq;

using Erkennung.Base;

namespace Erkennung.Gesellschaften
{
    /// <summary>
    /// Long version of a company.
    /// </summary>
    public class LGesellschaft : Gesellschaft
    {
        public LGesellschaft() { }
        /// <summary>
        /// Full constructor with agency numbers.
        /// </summary>
        /// <param name="Id"></param>
        /// <param name="Name"></param>
        /// <param name="Kurzname"></param>
        /// <param name="Suchname"></param>
        /// <param name="Bafin"></param>
        /// <param name="Agenturnummern"></param>
        public LGesellschaft(decimal Id, string Name, string Kurzname, string Suchname, string Bafin, string[] Agenturnummern)
            : base(Name, Bafin, Agenturnummern)
        {
            // Both names go through the default cleaning, so anything outside ASCII letters and
            // digits is dropped, and an input with nothing left becomes null, as with Name in the
            // base constructor.
            this.Kurzname = Erkennung.Base.Query.Bereinigen(Kurzname);
            this.Suchname = Erkennung.Base.Query.Bereinigen(Suchname);
            this.ID = Id;
        }

        #region Properties

        public string Kurzname { get; set; }
        public string Suchname { get; set; }
        public decimal ID { get; set; }

        #endregion Properties

        public override string ToString()
        {
            string enthalteneNamen = Name;
            // Null checks only: a cleaned name is never empty, because cleaning turns empty into
            // null.
            if ((null != Kurzname) || ((null != Suchname)))
            {
                enthalteneNamen += " [";
                if (null != Kurzname)
                {
                    enthalteneNamen += Kurzname;
                    if (null != Suchname)
                        enthalteneNamen += ", " + Suchname;
                }
                else
                {
                    enthalteneNamen += Suchname;
                }
                enthalteneNamen += "]";
            }
            // An empty or whitespace-only register number is shown in quotes so it stays visible
            // in the text.
            string b = (null != Bafin) ? Bafin : "(unbekannt)";
            if(string.IsNullOrWhiteSpace(b))
                b = $"'{Bafin}'";
            string anummern = "(keine)";
            if(null != Agenturnummern)
            {
                if(Agenturnummern.Length == 1)
                    anummern = "eine";
                if(Agenturnummern.Length > 1)
                    anummern = $"{Agenturnummern.Length}";
            }
            enthalteneNamen += $", Bafin {b}, {anummern} ANr.";
            return enthalteneNamen;
        }

        /// <summary>
        /// The base result is kept, and only a name score below 1.0 is replaced by the best
        /// edit-distance score over all name variants.
        /// </summary>
        protected override Erkennung.Base.Gewichtsvektor ErkenneI(Erkennung.Base.Query q)
        {
            Gesellschaftsgewichte gw = (Gesellschaftsgewichte)base.ErkenneI(q);
            if (gw.Name != VOLLER_MATCH)
                gw.Name = AbsolutMatch(q);
            return gw;
        }

        private float AbsolutMatch(Erkennung.Base.Query q)
        {
            Gesellschaft qg = (Gesellschaft)q;

            // Null variants are skipped: MatchByDld gives null against null 1.0.
            string[] meinKriterium = new[] { this.Name, this.Kurzname, this.Suchname };

            // A plain Gesellschaft only offers its Name, so the comparison is three by one instead
            // of three by three.
            string[] dasKriterium =
             (qg is LGesellschaft qg2)
             ? new[] { qg2.Name, qg2.Kurzname, qg2.Suchname }
             : new[] { qg.Name };

            float maxmatch = ZONK;

            foreach (var mk in meinKriterium)
            {
                foreach (var dk in dasKriterium)
                {
                    maxmatch = Math.Max(maxmatch, (mk == null || dk == null) ? ZONK : Erkennung.Base.Query.MatchByDld(mk, dk));
                }
            }

            return maxmatch;
        }

    }
}
