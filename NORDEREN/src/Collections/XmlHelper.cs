namespace NORDEREN.Collections {
    using NORDEREN.Formatting;
    using System;
    using System.Collections.Specialized;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using System.Xml.Serialization;
    using System.Xml.Xsl;

    public class XmlHelper : DataHelper {
        /// <summary>
        /// Das zu bearbeitende XmlDocument
        /// </summary>
        private XmlDocument xml;

        private XmlNamespaceManager nsm;

        public XmlNamespaceManager NSM {
            get { return nsm; }
            set { nsm = value; }
        }

        /// <summary>
        /// Das zu bearbeitende XmlDocument
        /// </summary>
        public XmlDocument XML {
            get { return xml; }
            set { xml = value; }
        }
        #region AddValue

        /// <summary>
        /// If Ziel selects a node, its text is set. Otherwise the last path step is read as an
        /// attribute name on the node selected by the rest, e.g. "/a/b/c" sets attribute c of /a/b.
        /// </summary>
        public static void AddValue(XmlDocument xml, String Ziel, String Wert, XmlNamespaceManager nsm) {
            XmlNode n;

            if (nsm != null) n = xml.SelectSingleNode(Ziel, nsm);
            else n = xml.SelectSingleNode(Ziel);

            if (n != null) {
                n.InnerText = Wert;
            } else {
                // A Ziel without '/' gives index -1 and Substring throws
                // ArgumentOutOfRangeException.
                int index = Ziel.LastIndexOf('/');
                String path = Ziel.Substring(0, index);
                String attrib = Ziel.Substring(index + 1);
                if (nsm != null) n = xml.SelectSingleNode(path, nsm);
                else n = xml.SelectSingleNode(path);
                if (n != null) {
                    XmlAttribute a = n.Attributes[attrib];
                    if (a != null) a.InnerText = Wert;
                    else {
                        throw new NotFoundException(Ziel);
                    }
                } else {
                    throw new NotFoundException(Ziel);
                }
            }
        }

        public void AddValue(String Ziel, String Wert) {
            // Empty target or value is skipped silently; so an empty value can never be written
            // through this overload.
            if(!string.IsNullOrEmpty(Ziel) && !string.IsNullOrEmpty(Wert)) AddValue(xml, Ziel, Wert, nsm);
        }

        #endregion

        #region GetValue
        public static XmlNode GetValue(XmlDocument xml, String Adresse, XmlNamespaceManager nsm) {
            if (xml == null) { return null; } else if (nsm != null) { return xml.SelectSingleNode(Adresse, nsm); } else { return xml.SelectSingleNode(Adresse); }
        }

        public XmlNode GetValue(string Adresse) {
            return GetValue(this.XML, Adresse, nsm);
        }

        public decimal GetDecimal(string Adresse) {
            XmlNode n = GetValue(Adresse);
            // Parsing goes through Format.Str2Dbl, so the value passes through double before
            // becoming decimal.
            if (n != null) return (decimal)Format.Str2Dbl(n.InnerText);
			else throw new ArgumentException("Angegebene Adresse wurde nicht gefunden");
        }

        #endregion

        #region Only ListDictionary

        /// <summary>
        /// Kopiert <b>EINEN</b> Wert von der angegebenen Quelle.
        /// </summary>
        /// <param name="Quelle">Die zu kopierende gefüllte XML-Adresse</param>
        /// <param name="Ziel">Das ListDictionary</param>
        /// <param name="Name">Name der Zieldatensatzes ListDictionary</param>
        /// <exception cref="NORDEREN.Collections.NotFoundException">Falls die Quelle nicht gefunden wurde.</exception>
        public void AddLD(string Quelle, ListDictionary Ziel, string Name, IFormatProvider Format) {
            if (xml != null) {
                XmlNode xn;
                if (nsm != null) xn = xml.SelectSingleNode(Quelle, nsm);
                else xn = xml.SelectSingleNode(Quelle);
                if (xn != null) {
                    // The old entry is dropped before the new value is added, so the Add below
                    // cannot meet a duplicate key.
                    Ziel.Remove(Name);
                    string t;
                    if(xn.Value != null) {
                            // For element nodes Value is null, so the InnerText branch below is
                            // used.
                            t = Format == null ? xn.Value : xn.Value.ToString(Format);
                    } else {
                            t = Format == null ? xn.InnerText : xn.InnerText.ToString(Format);
                    }
                    if(t != null) Ziel.Add(Name, t );
                    else Ziel.Add(Name, xn.InnerText);
                } else throw new NotFoundException(Quelle);
            }
        }

        /// <summary>
        /// Kopiert <b>EINEN</b> Wert von der angegebenen Quelle.
        /// </summary>
        /// <param name="Quelle">Die zu kopierende gefüllte XML-Adresse</param>
        /// <param name="Ziel">Das ListDictionary</param>
        /// <param name="Name">Name der Zieldatensatzes ListDictionary</param>
        /// <exception cref="NORDEREN.Collections.NotFoundException">Falls die Quelle nicht gefunden wurde.</exception>
        public void AddLD(string Quelle, ListDictionary Ziel, string Name, string Format) {
            if (xml != null) {
                XmlNode xn;
                if (nsm != null) xn = xml.SelectSingleNode(Quelle, nsm);
                else xn = xml.SelectSingleNode(Quelle);
                if (xn != null) {
                    Ziel.Remove(Name);
                    string t;
                    if(xn.Value != null) {
                            t = Format == null ? xn.Value : NORDEREN.Formatting.Format.FormatData(xn.Value, Format).ToString();
                    } else {
                            t = Format == null ? xn.InnerText : NORDEREN.Formatting.Format.FormatData(xn.InnerText, Format).ToString();
                    }
                    if(t != null) Ziel.Add(Name, t);
                    else Ziel.Add(Name, xn.InnerText);
                } else throw new NotFoundException(Quelle);
            }
        }

        /// <summary>
        /// Kopiert <b>EINEN</b> Wert von der angegebenen Quelle.
        /// </summary>
        /// <param name="Quelle">Die zu kopierende gefüllte XML-Adresse</param>
        /// <param name="Ziel">Das ListDictionary</param>
        /// <param name="Name">Name der Zieldatensatzes ListDictionary</param>
        /// <exception cref="NORDEREN.Collections.NotFoundException">Falls die Quelle nicht gefunden wurde.</exception>
        public void AddLD(string Quelle, ListDictionary Ziel, string Name) {
            AddLD(Quelle, Ziel, Name, (string)null);
        }
        #endregion

        #region PrettyPrint

        public string PrettyPrint() {
            return PrettyPrint(xml.OuterXml);
        }

        public string PrettyPrint(bool OmitResolver) {
            return PrettyPrint(xml.OuterXml, OmitResolver);
        }
        public string PrettyPrint(String XML) {
            return PrettyPrint(XML, false);
        }

        public static String PrettyPrint(String XML, bool OmitResolver)
        {
            String result = XML;

            using (MemoryStream memStream = new MemoryStream())
            using (XmlTextWriter xmlWriter = new XmlTextWriter(memStream, System.Text.Encoding.Unicode)) {

                XmlDocument xd = new XmlDocument();
                // OmitResolver stops the document from resolving external resources while loading.
                if (OmitResolver) xd.XmlResolver = null;

                try {
                    // Load the XmlDocument with the XML.
                    xd.LoadXml(XML);

                    xmlWriter.Formatting = Formatting.Indented;

                    // Write the XML into a formatting XmlTextWriter
                    xd.WriteContentTo(xmlWriter);
                    xmlWriter.Flush();
                    memStream.Flush();

                    // Have to rewind the MemoryStream in order to read
                    // its contents.
                    memStream.Position = 0;

                    // Read MemoryStream contents into a StreamReader.
                    StreamReader sReader = new StreamReader(memStream);

                    // Extract the text from the StreamReader.
                    String formattedXML = sReader.ReadToEnd();

                    result = formattedXML;

                } catch (XmlException) {
                    // Ignore! :D
                }
            }

            return result;
        }

        #endregion
        #region Serializer

        public static string Serialize(string FileName, object Persistee, bool pretty, System.Text.Encoding enc) {
            XmlSerializer xmlSer = new XmlSerializer(Persistee.GetType());
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new KodierterStringWriter(sb, enc)) {
                xmlSer.Serialize(sw, Persistee);
            }
            // Pretty printing here always disables the resolver.
            string xml = pretty ? PrettyPrint(sb.ToString(), true) : sb.ToString();
            // Without a file name the XML is only returned; its declaration names the file
            // encoding either way.
            if (!string.IsNullOrEmpty(FileName)) File.WriteAllText(FileName, xml, enc);
            return xml;
        }

        public static string Serialize(string FileName, object Persistee, bool pretty = true) => Serialize(FileName, Persistee, pretty, System.Text.Encoding.UTF8);

        /// <summary>
        /// Ein StringWriter, der die Kodierung der Zieldatei meldet, damit die XML-Deklaration sie nennt.
        /// </summary>
        private class KodierterStringWriter : StringWriter {
            private readonly Encoding kodierung;
            public KodierterStringWriter(StringBuilder sb, Encoding kodierung) : base(sb) { this.kodierung = kodierung; }
            public override Encoding Encoding => kodierung;
        }

            #region removeNamespace

        /// <summary>
        /// Entferne Namespaces
        /// </summary>
        /// <param name="xmlDocument">XML-String, dessen Namespaces zu entfernen sind</param>
        /// <returns>XML-String, ohne Namespaces</returns>
        public static string RemoveAllNamespaces(string xmlDocument) {
            XElement xmlDocumentWithoutNs = RemoveAllNamespaces(XElement.Parse(xmlDocument));

            return xmlDocumentWithoutNs.ToString();
        }
 
        /// <summary>
        /// Entferne Namespaces
        /// </summary>
        /// <param name="xmlDocument">XML-Element, dessen Namespaces zu entfernen sind</param>
        /// <returns>XML-Element, ohne Namespaces</returns>
        private static XElement RemoveAllNamespaces(XElement xmlDocument) {
            // Every element keeps its attributes under their local names; namespace declarations
            // stay behind. Leaf elements keep their value; inner elements keep their child
            // elements, so any mixed text is dropped.
            var attributes = xmlDocument.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => new XAttribute(a.Name.LocalName, a.Value));
            if (!xmlDocument.HasElements) {
                XElement xElement = new XElement(xmlDocument.Name.LocalName, attributes);
                xElement.Value = xmlDocument.Value;

                return xElement;
            }
            // Only the local names are kept, so elements that differed only by namespace become
            // indistinguishable.
            return new XElement(xmlDocument.Name.LocalName, attributes, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }
        #endregion
        #endregion
    }
}
