namespace NORDEREN.Collections {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Stellt einen einfachen Baum mit einer Wurzel und vielen Verzweigungen dar
    /// </summary>
    /// <remarks>Der T-Typ koennte durchaus von IComparable implementiert werden, um den <c>CompareTo</c>-Aufruf anzupassen.</remarks>
    /// <typeparam name="T"></typeparam>
    public class Tree<T> : IEnumerable<T>, System.Collections.IEnumerable, IComparable
                       where T : System.IComparable<T>, new() {
        /// <summary>
        /// Legt die Wurzel dieses Baumes fest
        /// </summary>
        public T Data = new T();

        private static readonly T EmptyT = new T();
        /// <summary>
        /// Instanziert eine neue Klasseninstanz.
        /// </summary>
        public Tree() {
            // Nodes starts empty, so leaf trees never hold a null list.
            this.Nodes = new List<Tree<T>>();
        }

        /// <summary>
        /// Liste der Blätter dieser Wurzel
        /// </summary>
        public List<Tree<T>> Nodes;

        /// <summary>
        /// Erzeugt aus einer Liste nicht-vernetzter Bäume eine Liste vernetzter Bäume.
        /// </summary>
        /// <remarks>Diese Methode verwendet den Typ <c>T: ITreeable&lt;T&gt;</c></remarks>
        /// <param name="AlleKnoten"></param>
        /// <returns></returns>
        public static List<Tree<T>> Emerge(List<Tree<T>> AlleKnoten) {
            // Null or an empty list returns null, not an empty list.
            if (AlleKnoten == null || AlleKnoten.Count == 0) return null;

            Type it = typeof(ITreeable<T>);
            bool impl = it.IsAssignableFrom(typeof(T));
            if (!impl) throw new global::NORDEREN.Collections.CollectionException("T muss ITreeable implementieren für Emerge()!");

            List<Tree<T>> Result = new List<Tree<T>>();

            // Result begins as all nodes; every node that another claims as child is removed,
            // leaving the roots.
            foreach (Tree<T> t in AlleKnoten) Result.Add(t);
            foreach (var in1 in AlleKnoten) {
                // Compares every pair, so work grows with the square of the node count; a node
                // whose IsParentOf holds for itself becomes its own child.
                foreach (var in2 in AlleKnoten)
                    if ((in1.Data as ITreeable<T>).IsParentOf(in2.Data)) {
                        in1.Nodes.Add(in2);
                        Result.Remove(in2);
                    }
            }
            return Result;
        }

        /// <summary>
        /// Wraps each value in a tree node and links them as above.
        /// </summary>
        public static List<Tree<T>> Emerge(List<T> AlleKnoten) {
            List<Tree<T>> Nt = new List<Tree<T>>();
            foreach (T t in AlleKnoten)
                Nt.Add(new Tree<T> { Data = t });
            return Tree<T>.Emerge(Nt);
        }

        /// <summary>
        /// Removes empty subtrees bottom up and returns true when this node is empty and has no
        /// children left. Children are sorted afterwards.
        /// </summary>
        public bool Strip() {
            if (!(this.Data is IEmpty)) throw new ArgumentException("T muss IEmpty implementieren für Strip()!");
            // Walks backwards so RemoveAt does not shift unvisited indexes.
            for(int i = this.Nodes.Count - 1; i >= 0; i--) { 
                if (this.Nodes[i].Strip()) this.Nodes.RemoveAt(i);
            }
            this.Nodes.Sort();
            // The IEmpty check above only tests this node's data; every child's data is tested in
            // its own Strip call.
            return this.Nodes.Count == 0 && ((IEmpty)this.Data).IsEmpty();
        }

        #region IEnumerable<T> Members
        /// <summary>
        /// Gibt einen Enumerator zurück, der eine Iteration der Sammlung ermöglicht.
        /// </summary>
        /// <returns>Ein <see cref="T:System.Collections.Generic.IEnumerator`1"/>-Objekt, das zum Iterieren durch die Sammlung verwendet werden kann.</returns>
        /// <filterpriority>1</filterpriority>
        public IEnumerator<T> GetEnumerator() {
            // Enumerates post-order: children before their parent, so the root comes last.
            return new TreeEnumerator<T>(this);
        }
        /// <summary>
        /// Gibt einen Enumerator zurück, der eine Iteration der Sammlung ermöglicht.
        /// </summary>
        /// <returns>
        /// Ein <see cref="T:System.Collections.IEnumerator"/>-Objekt, das zum Iterieren durch die Auflistung verwendet werden kann.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
        #endregion
        #region IComparable Member
        /// <summary>
        /// Vergleicht zwei Objekte miteinander und legt fest, ob das erste in Relation zum zweiten kleiner, gleich oder größer
        /// einzuordnen ist.
        /// </summary>
        /// <param name="obj">Das zu vergleichende Objekt</param>
        /// <returns>Kleiner 0, um anzuzeigen, dass die aktuelle Instanz in der Reihenfolge vor <paramref name="obj"/> falls kleiner als dieses auftritt.<br/>
        /// Null, um anzuzeigen, dass die aktuelle Instanz und <paramref name="obj"/> in der Reihenfolge an derselben Position auftreten.<br/>
        /// Größer Null, um anzuzeigen, dass die aktuelle Instanz in der Reihenfolge nach <paramref name="obj"/> auftritt.</returns>
        public int CompareTo(object obj) {
            // Comparing with anything that is not a Tree<T> throws InvalidCastException.
            Tree<T> t = (Tree<T>)obj;
            return this.Data.CompareTo(t.Data);
        }
        #endregion
    }

    /// <summary>
    /// Stellt einen einfachen Enumerator zur rekursiven Iteration durch einen Baum dar
    /// </summary>
    /// <remarks>Der T-Typ koennte durchaus von IComparable implementiert werden, um den <c>CompareTo</c>-Aufruf anzupassen.
    /// Diese Klasse spiegelt im wesentlichen den verpflichtenden <see cref="T:System.IEnumerator"/> im Kontext des Baumes wieder.</remarks>
    /// <typeparam name="T"></typeparam>
    public class TreeEnumerator<T> : IEnumerator<T> where T: IComparable<T>, new() {
        private Tree<T> currentData = null;
        private T currentItem = default(T);

        /// <summary>
        /// Filled on the first MoveNext with the whole tree, so changes to the tree after that are
        /// not seen.
        /// </summary>
        private Queue<T> enumData = null;
        /// <summary>
        /// Initialisiert eine Enumerator-Instanz
        /// </summary>
        /// <param name="data"></param>
        public TreeEnumerator(Tree<T> data)
        {
            currentData = data;
        }

        private void populate(Queue<T> enumQueue, Tree<T> tree) {
            foreach (Tree<T> i in tree.Nodes)
                populate(enumQueue, i);
            enumQueue.Enqueue(tree.Data);
        }

        #region IEnumerator<T> Members

        T IEnumerator<T>.Current
        {
            get {
                if (enumData == null)
                    throw new InvalidOperationException("Use MoveNext before calling Current");
                return currentItem;
            }

        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose() {

        }

        #endregion

        #region IEnumerator Members

        object System.Collections.IEnumerator.Current {
            get { return ((IEnumerator<T>)this).Current; }
        }

        bool System.Collections.IEnumerator.MoveNext() {
            if (enumData == null)
            {
                enumData = new Queue<T>();
                populate(enumData, currentData);
            }

            if (enumData.Count > 0)
            {
                currentItem = enumData.Dequeue();
                return true;
            }
            else
                return false;
        }

        void System.Collections.IEnumerator.Reset() {
            // The next MoveNext reads the tree again from the start.
            currentItem = default(T);
            enumData = null;
        }
        #endregion
    }

    /// <summary>
    /// Stellt die minimal notwendigen Aufrufe dar, um über <c>Tree&lt;T&gt;.Emerge()</c>
    /// die gebildete Baumstruktur aus fast jeder Datenstruktur erstellen zu können.
    /// </summary>
    /// <remarks>Die Schnittstelle ist minimal gehalten um sich zukünftigen Erweiterungen nicht in den Weg zu stellen.</remarks>
    /// <typeparam name="T"></typeparam>
    public interface ITreeable<T> {
        /// <summary>
        /// Emerge uses this to link children; it is called for every ordered pair of nodes.
        /// </summary>
        bool IsParentOf(T PossibleChild);
    }

    /// <summary>
    /// Needed by Tree.Strip to decide whether a node's data can be dropped.
    /// </summary>
    public interface IEmpty {
        bool IsEmpty();
    }
}
