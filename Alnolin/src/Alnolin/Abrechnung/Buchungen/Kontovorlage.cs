/*
 * Expands account-number templates: placeholders in braces are swapped for dictionary values,
 * optionally passed through Pad with a number after '#'. ArtenKonto holds the Soll and Haben
 * template of one kind, and ArtenKontonummern holds the two strings that result from expanding
 * both with the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NORDEREN.Sys;
using System.Xml.Serialization;

namespace Alnolin.Abrechnung.Buchungen
{
    public class Kontovorlage
    {
        public enum Arten
        {
            Brutto,
            Netto,
            Stornoreserve
        }

        /// <summary>
        /// One placeholder "{Name}" or "{Name#Stellen}"; a template may hold several.
        /// </summary>
        static readonly Regex re = new Regex(@"\{(.*?)\}", RegexOptions.Compiled);

        [XmlText]
        public string Vorlage { get; set; }
        [XmlAttribute]
        public Arten Art { get; set; }

        /// <summary>
        ///     Ersetzt im Vorlagentext Platzhalter durch Werte aus dem Wörterbuch <paramref name="Ersatzliste"/>.
        /// </summary>
        /// <param name="Ersatzliste"></param>
        /// <returns></returns>
        public string Expand(IDictionary<string, string> Ersatzliste)
        {
            string sKonto = Vorlage;

            // Matches come from the untouched template while replacements go into sKonto. Replace
            // swaps every copy of the same placeholder text, so a repeated placeholder is fully
            // done at its first match.
            var m = re.Matches(Vorlage);

            foreach (Match mx in m)
            {
                var e = mx.Groups[1].Value.Split('#');
                if (e.Length >= 1)
                {
                    string sErsatzUrsprung = e[0];

                    // A name missing from the dictionary leaves its placeholder text unchanged in
                    // the result.
                    if (Ersatzliste.ContainsKey(sErsatzUrsprung))
                    {
                        if (e.Length > 1)
                        {
                            var sPad = e[1];
                            int pad;
                            // If the part after '#' does not parse as an integer, the placeholder
                            // stays; otherwise the value goes through Pad with that number and
                            // '0'.
                            if (int.TryParse(sPad, out pad))
                                sKonto = sKonto.Replace(mx.Value, Ersatzliste[sErsatzUrsprung].Pad(pad, '0', true));
                        }
                        else
                        {
                            // Plain case: template "{K}00" with K = "17" gives "1700".
                            sKonto = sKonto.Replace(mx.Value, Ersatzliste[sErsatzUrsprung]);
                        }
                    }
                }
            }

            return sKonto;
        }
    }

    public struct ArtenKonto
    {
      

        public Kontovorlage Soll {get;set;}
        public Kontovorlage Haben {get;set;}

        /// <summary>
        /// SingleOrDefault throws when a list holds two templates of this kind and yields null when
        /// it holds none.
        /// </summary>
        public ArtenKonto(Kontovorlage[] Solls, Kontovorlage[] Habens, Kontovorlage.Arten Art)
        {
            Soll = Solls.SingleOrDefault(k => k.Art == Art);
            Haben = Habens.SingleOrDefault(k => k.Art == Art);
        }

        public ArtenKontonummern Expand(IDictionary<string, string> p)
        {
            return new ArtenKontonummern(this, p);
        }
    }

    public struct ArtenKontonummern
    {
        public string Soll { get; set; }
        public string Haben { get; set; }

        public ArtenKontonummern(ArtenKonto ak, IDictionary<string, string> p)
        {
            // Both templates must be set, since Expand is called on each without a null check.
            Soll = ak.Soll.Expand(p);
            Haben = ak.Haben.Expand(p);
        }
    }
}
