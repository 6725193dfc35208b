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
                k = new Suchbaum<T>(Element[0]) { Vater = this };
                this.Kinder.Add(k);
            }
            k.Add(Element.Skip(1).ToArray());
        }
        public bool Contains(T[] Element) {
            // An empty or null sequence always counts as contained.
            if (Element == null || Element.Length < 1) return true;
            return LeafOf(Element) != null;
        }

        /// <summary>
        /// The node the sequence ends on, this node for an empty one, or null if it is not stored.
        /// </summary>
        public Suchbaum<T> LeafOf(T[] Element) {
            if (Element == null || Element.Length < 1) return this;
            Suchbaum<T> k = Kinder.LastOrDefault(kind => kind.Stelle.Equals(Element[0]));
            return k == null ? null : k.LeafOf(Element.Skip(1).ToArray());
        }

        public void Remove(T[] Element) {
            Suchbaum<T> Leaf = LeafOf(Element);
            Suchbaum<T> Parent = null;
            // Back up the path as long as no other sequence goes on from the node.
            while (Leaf != null && Leaf != this && Leaf.Kinder.Count == 0) {
                Parent = Leaf.Vater;
                Parent.Kinder.Remove(Leaf);
                Leaf = Parent;
            }
        }
    }
}
