/*
 * Checks the XML and JSON helpers: setting and reading values by XPath with and without
 * namespaces, formatting and namespace stripping, serializing to UTF-8 files, DataSets built from
 * XML strings, and case-insensitive JSON paths.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using NORDEREN.Collections;
using NORDEREN.DB;
using NORDEREN.Sys;
using Xunit;

namespace Tests.Core
{
    public class XmlJsonTests
    {
        [Fact]
        public void XmlHelper_setzt_und_liest_Werte()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Antrag><Beitrag>-12,50</Beitrag><Satz wert=\"\">3.5</Satz></Antrag>");
            var h = new XmlHelper { XML = doc };
            h.AddValue("/Antrag/Satz/@wert", "x");
            // The stored text keeps its decimal comma, and GetDecimal reads it as -12.5.
            h.AddValue("/Antrag/Beitrag", "-12,50");
            Assert.Equal("x", h.GetValue("/Antrag/Satz/@wert").Value);
            Assert.Equal(-12.5m, h.GetDecimal("/Antrag/Beitrag"));
            // AddValue on a path with no matching node throws NotFoundException instead of
            // creating the node.
            Assert.Throws<NotFoundException>(() => h.AddValue("/Antrag/Fehlt/x", "1"));
            var ns = new XmlDocument();
            ns.LoadXml("<a:Antrag xmlns:a=\"urn:a\"><a:Satz wert=\"\" /></a:Antrag>");
            var nsm = new XmlNamespaceManager(ns.NameTable);
            nsm.AddNamespace("a", "urn:a");
            // The last step, wert, has no @, yet the assertion expects the existing attribute wert
            // to be set.
            XmlHelper.AddValue(ns, "/a:Antrag/a:Satz/wert", "y", nsm);
            Assert.Equal("y", ns.DocumentElement.FirstChild.Attributes["wert"].Value);
            var ld = new ListDictionary();
            // AddLD formats the node value 3.5 with the pattern 0.00 under the key Satz; the test
            // expects a decimal comma.
            h.AddLD("/Antrag/Satz", ld, "Satz", "0.00");
            Assert.Equal("3,50", ld["Satz"]);
            Assert.Equal("<a>\r\n  <b>1</b>\r\n</a>".Replace("\r\n", System.Environment.NewLine), "<a><b>1</b></a>".PrettyPrint(true));
            Assert.Equal("<Envelope>\r\n  <Wert>5</Wert>\r\n</Envelope>".Replace("\r\n", System.Environment.NewLine),
                XmlHelper.RemoveAllNamespaces("<s:Envelope xmlns:s=\"urn:s\"><Wert xmlns=\"urn:w\">5</Wert></s:Envelope>"));
            // Other attributes stay, xsi:nil keeps only its local name, and the empty element is
            // written with an end tag.
            Assert.Equal("<Antwort id=\"7\">\r\n  <Wert nil=\"true\"></Wert>\r\n</Antwort>".Replace("\r\n", System.Environment.NewLine),
                XmlHelper.RemoveAllNamespaces("<a:Antwort xmlns:a=\"urn:a\" xmlns:xsi=\"urn:xsi\" id=\"7\"><a:Wert xsi:nil=\"true\" /></a:Antwort>"));
            // an object written to a file in UTF-8, as plain and as pretty XML, reads back
            var datei = Path.GetTempFileName();
            foreach (var schoen in new[] { false, true })
            {
                // Each pass overwrites the same file, once plain and once indented, and
                // XmlSerializer must read Müller back both times.
                XmlHelper.Serialize(datei, new List<string> { "Müller" }, schoen);
                using (var f = File.OpenRead(datei))
                    Assert.Equal("Müller", ((List<string>)new XmlSerializer(typeof(List<string>)).Deserialize(f))[0]);
            }
        }

        [Fact]
        public void DataSet_aus_Xml_und_Wert_ueber_Pfad()
        {
            // A string converts implicitly to DataSetEx, with one table per nested element.
            DataSetEx ds = "<Daten><Kunde><Name>Anna</Name><Adresse><Ort>Kiel</Ort></Adresse></Kunde></Daten>";
            Assert.Equal("Anna", ds.Tables["Kunde"].Rows[0]["Name"]);
            // The dotted path walks from table to child table and sets the column in the related
            // row.
            DataSetInsertHelper.AddValue(ds, "Kunde.Adresse.Ort", "Lübeck");
            Assert.Equal("Lübeck", ds.Tables["Adresse"].Rows[0]["Ort"]);
        }

        [Fact]
        public void Json_schreiben_und_ohne_Gross_Kleinschreibung_suchen()
        {
            Assert.Equal("{\"Name\":\"Anna\",\"Betrag\":1.5}", JsonHelper.Serialize(new { Name = "Anna", Betrag = 1.5m }));
            var jo = JObject.Parse("{\"Kunde\":{\"Name\":\"Müller\",\"Orte\":[\"Kiel\"]}}");
            // Case is ignored in every path step, array indexes work, and a missing path yields
            // null.
            Assert.Equal("Müller", (string)jo.SelectTokenNoCase("KUNDE.name"));
            Assert.Equal("Kiel", (string)jo.SelectTokenNoCase("kunde.orte[0]"));
            Assert.Equal("Kiel", (string)jo.SelectTokenNoCase("KUNDE.Orte")[0]);
            Assert.Null(jo.SelectTokenNoCase("kunde.fehlt"));
        }
    }
}
