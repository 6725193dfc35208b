namespace NORDEREN.Collections {
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Each node holds one step of a sequence; Add stores a sequence as a path from this node down.
    /// </summary>
    public class Suchbaum<T> {
        private T Stelle;
        private List<Suchbaum<T>> Kinder = new List<Suchbaum<T>>();
        private Suchbaum<T> Vater = null;

        public Suchbaum(T Stelle) {
            this.Stelle = Stelle;
        }

        public void Add(T[] Element) {
            if (Element.Length < 1) return;
            Suchbaum<T> k = null;
            // If several children match, the last one wins.
            foreach (Suchbaum<T> kind in Kinder) if (kind.Stelle.Equals(Element[0])) k = kind;
            if (k == null) {
                k = new Suchbaum<T>(Element[0]);
                this.Kinder.Add(k);
            }
            k.Add(Element.Skip(1).ToArray());
        }
        public bool Contains(T[] Element) {
            // An empty or null sequence always counts as contained.
            if (Element == null || Element.Length < 1) return true;
            return Kinder.Any(k => k.Contains(Element.Skip(1).ToArray()));
        }

        public Suchbaum<T> LeafOf(T[] Element) {
            return null;
        }

        public void Remove(T[] Element) {
            Suchbaum<T> Leaf = LeafOf(Element);
            Suchbaum<T> Parent = null;
        }
    }
}
