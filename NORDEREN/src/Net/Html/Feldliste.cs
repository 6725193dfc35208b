namespace NORDEREN.Net.Html {
    using System.Collections.Generic;

    /// <summary>
    /// The fields of a Generator, grouped by area in the order the areas were first used. Fields
    /// without an area stand under the empty area name.
    /// </summary>
    public class Feldliste {
        public class Element {
            public HtmlFeld Feld;
            public Element(HtmlFeld feld) { Feld = feld; }
        }

        public IDictionary<string, List<Element>> Bereiche = new Dictionary<string, List<Element>>();

        public void Add(HtmlFeld feld, string Bereich) {
            Bereich = Bereich ?? "";
            if(!Bereiche.ContainsKey(Bereich)) Bereiche[Bereich] = new List<Element>();
            Bereiche[Bereich].Add(new Element(feld));
        }
    }
}
