/*
 * Parses semicolon-separated DATEV type names into fields and formats one data row as 116
 * semicolon-joined columns.
 */
using System;
using NORDEREN.Collections;

namespace NORDEREN.DATEV
{   public class Zeile
    { private readonly Feld[] Felder;

        public Zeile(string s)
        { string[] Felder = s.Split(';');
          this.Felder = new Feld[Felder.Length];
          for (int I = 0; I < Felder.Length; I++) this.Felder[I] = (Feld)Felder[I];
        }

        public string Produce(object[] Daten)
        { var _Daten = new string[116];
          for(int I=0;I<Daten.Length;I++)
          {
              _Daten[I] = Felder[I].Produce(Daten[I]);
          }
          // Columns past the supplied data are set to empty strings.
          for (int I=Daten.Length;I<116;I++) _Daten[I]="";
          return _Daten.Concatenate(";");
        }
    }
}
