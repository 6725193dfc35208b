/*
 * The tests cover the NORDEREN.Collections helpers and BJ.Chronos' Zeitraum: dictionary and
 * sequence extension methods, building a tree from a flat node list and stripping empty branches,
 * a character search tree, removing items from a ConcurrentStack, and date-range containment and
 * intersection. Knoten and Leer are small node types made for these tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BJ.Chronos;
using NORDEREN.Collections;
using Xunit;

namespace Tests.Core
{
    public class CollectionTests
    {
        [Fact]
        public void IDictionary_Helfer()
        {
            IDictionary d = new Hashtable { { "Name", "alt" }, { "Ort", null } };
            // OverwriteNoCase replaces "Name" despite the case difference, and Noverwrite with
            // null leaves it. Coalesce fills only the null "Ort", and Overwrite adds the missing
            // "PLZ".
            d.OverwriteNoCase("NAME", "neu");
            d.Noverwrite("Name", null);
            d.Coalesce("Ort", "Kiel");
            d.Coalesce("Name", "nicht");
            d.Overwrite("PLZ", 24103);
            Assert.Equal("neu", d["Name"]);
            Assert.Equal("Kiel", d["Ort"]);
            // Get<decimal> converts the stored int 24103, and Get with a default returns 7 for a
            // missing key.
            Assert.Equal(24103m, d.Get<decimal>("PLZ"));
            Assert.Equal(7, d.Get("Fehlt", 7));
            // The SortedList is joined as key=value pairs with "&", in key order.
            Assert.Equal("a=1&b=2", new SortedList { { "a", 1 }, { "b", 2 } }.Concatenate());
            // Symmap looks up both ways: key to value and value to key.
            var map = new Symmap<string, int>(new Dictionary<string, int> { { "eins", 1 }, { "zwei", 2 } });
            Assert.Equal(2, map["zwei"]);
            Assert.Equal("eins", map[1]);
        }

        [Fact]
        public void IEnumerable_Helfer()
        {
            Assert.Equal("1,2,3", new[] { 1m, 2m, 3m }.Concatenate(","));
            // The callback gets each item and whether it is the last one, so the last separator
            // can differ.
            Assert.Equal("1,2;", new List<int> { 1, 2 }.Concatenate((i, letztes) => i + (letztes ? ";" : ",")));
            // For "a,b,x,y" the key "a" maps to "x", not to its neighbour "b".
            Assert.Equal("x", "a,b,x,y".Split(',').ToDictionary2()["a"]);
        }

        public class Knoten : ITreeable<Knoten>, IEmpty, IComparable<Knoten>
        {
            public int ID, Eltern;
            public string Text;
            /// <summary>
            /// A node is the parent of every node whose Eltern equals its ID. With no node of ID 0,
            /// node 1 with the default Eltern 0 becomes the root.
            /// </summary>
            public bool IsParentOf(Knoten k) => k.Eltern == ID;
            /// <summary>
            /// A node without Text counts as empty.
            /// </summary>
            public bool IsEmpty() => string.IsNullOrEmpty(Text);
            public int CompareTo(Knoten k) => ID.CompareTo(k.ID);
        }

        [Fact]
        public void Baum_aufbauen_und_leere_Aeste_entfernen()
        {
            var wurzeln = Tree<Knoten>.Emerge(new List<Knoten> {
                new Knoten { ID = 1, Text = "Wurzel" }, new Knoten { ID = 3, Eltern = 1, Text = "b" },
                new Knoten { ID = 2, Eltern = 1 }, new Knoten { ID = 4, Eltern = 2 } });
            var baum = Assert.Single(wurzeln);
            // Strip returns false here. Afterwards the tree yields 3 then 1: nodes 2 and 4, both
            // without text, are gone, and child 3 comes before its parent.
            Assert.False(baum.Strip());
            Assert.Equal(new[] { 3, 1 }, baum.Select(k => k.ID));
            Assert.Equal(new[] { 3, 1 }, ((IEnumerable)baum).Cast<Knoten>().Select(k => k.ID));
            var en = ((IEnumerable)baum).GetEnumerator();
            en.MoveNext();
            // Reset makes the non-generic enumerator start over, so the first MoveNext lands on
            // node 3 again.
            en.Reset();
            Assert.True(en.MoveNext() && ((Knoten)en.Current).ID == 3);
            // Emerge throws CollectionException for Leer items, which implement only IComparable.
            Assert.Throws<CollectionException>(() => Tree<Leer>.Emerge(new List<Leer> { new Leer() }));
        }

        [Fact]
        public void Zeitraum_Endtag_und_Schnittmenge()
        {
            // With true the end date counts for its whole day, so 18:00 on 31 March is inside.
            // With false even midnight of 31 March is outside.
            var quartal = new Zeitraum(new DateTime(2024, 1, 1), new DateTime(2024, 3, 31), true);
            Assert.True(quartal.Contains(new DateTime(2024, 3, 31, 18, 0, 0)));
            Assert.False(new Zeitraum(new DateTime(2024, 1, 1), new DateTime(2024, 3, 31), false).Contains(new DateTime(2024, 3, 31)));
            // Inclusive ranges that share only 31 March intersect; a range starting 1 April does
            // not.
            Assert.False(quartal.Intersect(new Zeitraum(new DateTime(2024, 3, 31), DateTime.MaxValue, true)).Empty);
            Assert.True(quartal.Intersect(new Zeitraum(new DateTime(2024, 4, 1), DateTime.MaxValue, true)).Empty);
            // inklusive bis 31.03. und exklusiv bis 31.03. 12 Uhr: die Schnittmenge endet um 12 Uhr
            var mittag = new Zeitraum(new DateTime(2024, 2, 29), new DateTime(2024, 3, 31, 12, 0, 0), false);
            // Intersecting in either order gives the same result.
            Assert.False(quartal.Intersect(mittag).Contains(new DateTime(2024, 3, 31, 18, 0, 0)));
            Assert.False(mittag.Intersect(quartal).Contains(new DateTime(2024, 3, 31, 18, 0, 0)));
        }

        public class Leer : IComparable<Leer> { public int CompareTo(Leer l) => 0; }

        [Fact]
        public void Suchbaum_findet_und_entfernt_Folgen()
        {
            var baum = new Suchbaum<char>(' ');
            baum.Add("LEBEN".ToCharArray());
            baum.Add("LEER".ToCharArray());
            Assert.True(baum.Contains("LEER".ToCharArray()));
            Assert.False(baum.Contains("KFZ".ToCharArray()));
            baum.Remove("LEBEN".ToCharArray());
            // After LEBEN is removed its branch "LEB" is no longer found, while LEER, which shares
            // "LE", stays.
            Assert.False(baum.Contains("LEB".ToCharArray()));
            Assert.True(baum.Contains("LEER".ToCharArray()));
        }

        [Fact]
        public void RemoveAll_laesst_die_Reihenfolge_eines_Stapels()
        {
            // A ConcurrentStack built from 1..4 enumerates top first, as 4 3 2 1, and RemoveAll
            // keeps that order.
            var stapel = new System.Collections.Concurrent.ConcurrentStack<int>(new[] { 1, 2, 3, 4 });
            stapel.RemoveAll(2);
            Assert.Equal(new[] { 4, 3, 1 }, stapel);
            // The predicate overload removes every matching item.
            stapel.RemoveAll(x => x == 3);
            Assert.Equal(new[] { 4, 1 }, stapel);
        }
    }
}
