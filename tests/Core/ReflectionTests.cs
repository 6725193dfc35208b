/*
 * Exercises the reflection helpers through the alias R. It lists a type's fields and properties in
 * declaration order, sets one member while converting the value, and flattens an object graph into
 * a name-to-value dictionary. Vertrag mixes a field, plain properties and a nested Kunde, which
 * covers both member kinds and the step into a nested object.
 */
using System;
using System.Linq;
using NORDEREN.Sys;
using Xunit;
using R = NORDEREN.Reflection.Reflection;

namespace Tests.Core
{
    public class ReflectionTests
    {
        public class Kunde { public string Ort { get; set; } }
        public class Vertrag
        {
            public int Nummer;
            public string Name { get; set; }
            public DateTime Beginn { get; set; }
            public decimal Beitrag { get; set; }
            public Kunde Inhaber { get; set; }
        }

        [Fact]
        public void Member_lesen_und_setzen()
        {
            var members = R.GetDataMembers(typeof(Vertrag));
            Assert.Equal(new[] { "Nummer", "Name", "Beginn", "Beitrag", "Inhaber" }, members.Select(m => m.Name));
            var v = new Vertrag { Name = "alt" };
            // members[0] is the int field Nummer; the string "42" is converted to 42.
            R.SetDataMember(v, members[0], "42");
            // DBNull leaves the property as it was: Name stays "alt".
            R.SetDataMember(v, members[1], DBNull.Value);
            // An int 12 is converted for the decimal property Beitrag.
            R.SetDataMember(v, members[3], 12);
            Assert.Equal(42, v.Nummer);
            Assert.Equal("alt", v.Name);
            Assert.Equal(12m, v.Beitrag);
            // A string that cannot become a DateTime is reported as BJException.
            Assert.Throws<BJException>(() => R.SetDataMember(v, members[2], "kein Datum"));
        }

        [Fact]
        public void GetDataRecursive_mit_DateTime()
        {
            var v = new Vertrag { Name = "LV", Beginn = new DateTime(2024, 5, 1), Beitrag = 12.5m, Inhaber = new Kunde { Ort = "Kiel" } };
            var d = R.GetDataRecursive(v);
            // The nested Kunde's Ort is lifted to the top level under its own name. There is no
            // key for Inhaber itself and none for the field Nummer.
            Assert.Equal(new[] { "Beginn", "Beitrag", "Name", "Ort" }, d.Keys.OrderBy(k => k));
            // The date keeps its DateTime type and is not turned into text.
            Assert.Equal(new DateTime(2024, 5, 1), d["Beginn"]);
            Assert.Equal(12.5m, d["Beitrag"]);
            // Plain values in a list are kept under their type's name
            Assert.Equal(new object[] { 7m, "Kiel" }, R.GetDataRecursive(new object[] { "Kiel", 7m }).OrderBy(e => e.Key).Select(e => e.Value));
        }
    }
}
