/*
 * Renders a Generator holding a text field, a yes/no field and a value list, then parses the
 * output as XML. It checks the title, the headline, the form action, the text field's default, and
 * that the two fields added under the same area name share one fieldset with that name as its
 * legend. A second generator without HeaderData shows the form and its field are still rendered.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using NORDEREN.Net.Html;
using Xunit;

namespace Tests.Html
{
    public class GeneratorTests
    {
        [Fact]
        public void Render_gibt_aufgeraeumte_XHTML_Seite_mit_den_Feldern()
        {
            var g = new Generator { HeaderData = new HeaderData { Title = "Tarif", Headline = "Größe & Gewicht" } };
            g.Add(new TextFeld("Name") { Default = "Müller" });
            // Both fields get the same area string, so they end up in one fieldset, which the
            // Single below relies on.
            g.Add(new JaNeinFeld("Raucher") { Typ = JaNeinFeld.Feldtyp.Radio }, "Gesundheit à la carte");
            g.Add(new Werteliste("Tarif") { Werte = new Dictionary<string, string> { { "A", "Basis" }, { "B", "Komfort" } } }, "Gesundheit à la carte");

            var html = g.Render();

            Assert.StartsWith("<?xml", html);
            XNamespace x = "http://www.w3.org/1999/xhtml";
            // Parse throws on malformed markup, so the "&" in the headline must have been escaped.
            var doc = XDocument.Parse(html);   // well-formed XHTML
            Assert.Equal("Tarif", doc.Descendants(x + "title").Single().Value);
            // Value returns decoded text, so the escaped ampersand compares equal to the raw "&".
            Assert.Equal("Größe & Gewicht", doc.Descendants(x + "h1").Single().Value);
            var form = doc.Descendants(x + "form").Single();
            Assert.Equal("Tarifrechner.aspx", (string)form.Attribute("action"));
            Assert.Equal("Müller", (string)form.Descendants(x + "input").First(e => (string)e.Attribute("id") == "Name").Attribute("value"));
            var fieldset = form.Descendants(x + "fieldset").Single();
            // Bereichsnamen stehen roh im Text; Zeichen außerhalb von windows-1250 (à) bleiben erhalten
            Assert.Equal("Gesundheit à la carte", fieldset.Element(x + "legend").Value);
            // One yes/no field of type Radio renders two radio inputs.
            Assert.Equal(2, fieldset.Descendants(x + "input").Count(e => (string)e.Attribute("type") == "radio"));
            // Option values are the dictionary keys, in insertion order; "Basis" and "Komfort" are
            // the labels.
            Assert.Equal(new[] { "A", "B" }, fieldset.Descendants(x + "option").Select(o => (string)o.Attribute("value")));

            // Ohne HeaderData fehlen nur Titel und Überschrift, das Formular bleibt
            var ohne = new Generator();
            ohne.Add(new TextFeld("Ort"));
            form = XDocument.Parse(ohne.Render()).Descendants(x + "form").Single();
            Assert.Equal("Tarifrechner.aspx", (string)form.Attribute("action"));
            // The field id is the name passed to TextFeld.
            Assert.Single(form.Descendants(x + "input"), e => (string)e.Attribute("id") == "Ort");
        }
    }
}
