/*
 * Abstract base for DATEV exports that holds a row template and counts the collected data lines.
 */
using System.Collections.Generic;

namespace NORDEREN.DATEV
{ public abstract class Datev
    {

        protected readonly Zeile zeile;

        public int Count
        {
            get
            {
                return Datenzeilen.Count;
            }
        }

        /// <summary>
        /// Count reads this list, so subclasses must add their lines here.
        /// </summary>
        protected List<string> Datenzeilen = new List<string>();


        public Datev(Zeile Zeile)
        { this.zeile=Zeile; }

    }
}
