/*
 * The tests cover the NORDEREN.Formatting text helpers for German conventions: parsing and
 * formatting numbers and dates, splitting an address into street and house number, splitting a
 * full name into salutation, title, first and last name, and replacing %Name% placeholders.
 */
using System.Collections;
using NORDEREN.Formatting;
using Xunit;

namespace Tests.Core
{
    public class FormatTests
    {
        [Fact]
        public void Zahlen_und_Datumsformat()
        {
            // Dots are thousands separators and the comma is the decimal point; trailing currency
            // text is ignored.
            Assert.Equal(1234.56, Format.Str2Dbl("1.234,56 EUR"));
            Assert.Equal(-12.5, Format.Str2Dbl("-12,50"));
            // FormatData accepts "3.5" as well as "-1.234,5" and prints German style. Text that is
            // no number or date comes back unchanged.
            Assert.Equal("3,50", Format.FormatData("3.5", "0.00"));
            Assert.Equal("-1.234,50", Format.FormatData("-1.234,5", "#,##0.00"));
            Assert.Equal("01.03.2024", Format.FormatData("2024-03-01", "dd.MM.yyyy"));
            Assert.Equal("1,5", Format.FormatData(1.5m, "0.0"));
            Assert.Equal("abc", Format.FormatData("abc", "0.00"));
        }

        [Fact]
        public void Strasse_und_Hausnummer()
        {
            // The house number is the last token, and multi-word street names stay whole.
            Assert.Equal("Hauptstraße", Format.SplitStrasse("Hauptstraße 12a"));
            Assert.Equal("12a", Format.SplitHausNr("Hauptstraße 12a"));
            Assert.Equal("Am Alten Markt", Format.SplitStrasse("Am Alten Markt 5"));
            Assert.Equal("5", Format.SplitHausNr("Am Alten Markt 5"));
        }

        [Fact]
        public void Name_zerlegen()
        {
            var p = Format.SplitName("Frau Dr. Anna Maria Schulz");
            Assert.Equal(Format.Geschlecht.weiblich, p.Geschlecht);
            Assert.Equal("Dr.", p.Titel);
            Assert.Equal("Anna Maria", p.Vorname);
            Assert.Equal("Schulz", p.Nachname);
            p = Format.SplitName("Herr Dipl.-Ing. Hans-Peter Meier");
            // Hyphenated titles and first names are kept as one part.
            Assert.Equal(("Dipl.-Ing.", "Hans-Peter"), (p.Titel, p.Vorname));
        }

        [Fact]
        public void Platzhalter_ersetzen()
        {
            var r = new StringReplace(new Hashtable { { "Name", "Anna" }, { "NameLang", "Anna Schulz" }, { "Betrag", 1.5 } });
            // Each placeholder is replaced by its own key, so %NameLang% is not split by the
            // shorter Name, and the double 1.5 prints with a dot.
            Assert.Equal("Anna Schulz / Anna: 1.5", r.Process("%NameLang% / %Name%: %Betrag%"));
        }
    }
}
