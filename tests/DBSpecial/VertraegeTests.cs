/*
 * Checks that Vertrag and Person are filled from Hashtables keyed by member name and that
 * DeepClone yields an independent copy. It also checks that the enum helpers Label and Read map
 * display labels, names and numbers to Familienstaende values.
 */
using System.Collections;
using Alnolin.DBSpecial.Vertraege;
using Xunit;

namespace Tests.DBSpecial
{
    /// <summary>The contract/person data model of Alnolin.DBSpecial.Vertraege.</summary>
    public class VertraegeTests
    {
        [Fact]
        public void Vertrag_und_Person_aus_Woerterbuechern()
        {
            // A null entry for the communication list is accepted in the Hashtable.
            var vn = new Person(new Hashtable { ["Nachname"] = "Zander", ["Kommunikationsliste"] = null });
            vn.EMailPrivat = "ute@example.org";
            // The nested Person object is taken from the Hashtable as the policyholder.
            var v = new Vertrag(new Hashtable { ["ID"] = 5m, ["Versicherungsnehmer"] = vn });

            Assert.Equal((5m, "Zander"), (v.ID, v.Versicherungsnehmer.Nachname));
            // A null policyholder entry still leaves a non-null Versicherungsnehmer.
            Assert.NotNull(new Vertrag(new Hashtable { ["Versicherungsnehmer"] = null }).Versicherungsnehmer);
            var kopie = vn.DeepClone();
            // Changing the clone leaves the original's e-mail as it was.
            kopie.EMailPrivat = null;
            Assert.Equal(("ute@example.org", null), (vn.EMailPrivat, kopie.EMailPrivat));
        }

        [Fact]
        public void Aufzaehlungen_nach_Label_Name_oder_Zahl_lesen()
        {
            Assert.Equal("getrennt lebend", Familienstaende.GetrenntLebend.Label());
            // Read is called on an enum value, so it is an extension method; the default value
            // only serves as its receiver.
            var f = default(Familienstaende);
            // The label matches regardless of case: "Getrennt Lebend" matches "getrennt lebend".
            Assert.Equal(Familienstaende.GetrenntLebend, f.Read("Getrennt Lebend"));
            Assert.Equal(Familienstaende.GetrenntLebend, f.Read("GetrenntLebend"));
            // The underlying number is accepted as well as the label and the member name.
            Assert.Equal(Familienstaende.GetrenntLebend, f.Read(4));
            // A number with no member gives Unbekannt rather than throwing.
            Assert.Equal(Familienstaende.Unbekannt, f.Read(99));
        }
    }
}
