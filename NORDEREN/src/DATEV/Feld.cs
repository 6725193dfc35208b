using System;
using System.Collections.Generic;

namespace NORDEREN.DATEV
{ public class Feld
    {
        /// <summary>
        /// Der Datev Formattyp
        /// </summary>
        public DatevTyp Typ { get; set; }

        /// <summary>
        /// Erzeugt ein Feld-Objekt aus dem Typ
        /// </summary>
        /// <param name="s">Der DATEV-Typ</param>
        public static implicit operator Feld(string s)
        {
            Feld Ret = new Feld();
            // The string must be a DatevTyp member name; anything else makes Enum.Parse throw.
            Ret.Typ = (DatevTyp)Enum.Parse(typeof(DatevTyp), s);
            return Ret;
        }

        /// <summary>
        /// Erzeugt aus einem Feld den Typ
        /// </summary>
        /// <param name="F">Das Feld</param>
        public static implicit operator string(Feld F)
        {
            // A null field turns into an empty string rather than throwing.
            if (F == null) return "";
            return Enum.GetName(typeof(DatevTyp), F.Typ);
        }

        /// <summary>
        /// Erzeugt ein hinsichtlich der DATEV-Felddefinition konformes Ausgabestring auf Grundlage des Wertes und des FeldTyps
        /// </summary>
        /// <param name="v">Der zu setzende Wert</param>
        internal string Produce(object v)
        { if (v == null) if(Typ==DatevTyp.Text) return "\"\""; else return ""; 
          // For example, Betrag with 12.5 gives "12,50" under a German culture, and Datum with 3
          // July gives "0307".
          // Text is quoted like the empty text above, with inner quotes doubled: Meier; "GmbH" gives "Meier; ""GmbH""".
          if (Typ == DatevTyp.Text) return "\"" + v.ToString().Replace("\"", "\"\"") + "\"";
          return string.Format("{0:" + TypFormate[Typ] + "}", v); 
        }

        /// <summary>
        /// Every DatevTyp used with Produce needs an entry here, otherwise the lookup throws.
        /// </summary>
        readonly Dictionary<DatevTyp, string> TypFormate =
                       new Dictionary<DatevTyp, string>
            { {DatevTyp.Betrag, "0.00" },
              {DatevTyp.Datum, "ddMM" },
              {DatevTyp.Datum8, "ddMMyyyy" },
              {DatevTyp.Konto, "#"},
              {DatevTyp.Text, ""},
              {DatevTyp.Zahl, "#"},
              {DatevTyp.Zahl2, "0.00"},
              {DatevTyp.Zahl6, "0.000000" }
            };
    }
}
